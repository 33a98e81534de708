// What this is: a script's view of a running Dravario One. It finds the program through the
// wood registry, connects to its socket and calls Info, ListDocuments, New, Open, Save As and
// Close, printing each answer or refusal.
//
//     dotnet run --project examples/RemoteClient -- [recording to open] [path to save the new document as]
using Dravario.One.Remote;
using Dravario.Proto.OneV1;
using Dravario.Wood;
using Google.Protobuf;

ServiceFile service = new Registry(null).List(RemoteOptions.DefaultName).FirstOrDefault();

if (service is null)
{
    Console.Error.WriteLine("No Dravario One is running: start it first.");
    return 1;
}

Console.WriteLine($"Found {service.Build} (process {service.Pid}) at {service.Local}");
using Connection connection = Connection.Dial(service, Wood.Hello(Kind.Request, "RemoteClient", RemoteHost.MaxPayload));
ulong calls = 0;

// One call: the request goes out under a new id, and its reply or its refusal comes back.
TReply Call<TReply>(OneMethod method, IMessage request, MessageParser<TReply> parser) where TReply : IMessage<TReply>
{
    ulong id = ++calls;
    connection.Request(id, (uint)method, request.ToByteArray());
    Frame frame = connection.Read() ?? throw new IOException("The program closed the connection");

    return frame.Header.Type is FrameType.Fault
        ? throw Refusal.Parse(System.Text.Encoding.UTF8.GetString(frame.Payload.Span))
        : parser.ParseFrom(frame.Payload.Span);
}

void Try(string what, Action call)
{
    try
    {
        call();
    }
    catch (RefusalException x)
    {
        Console.WriteLine($"{what} refused ({Refusal.Word(x.Kind)}): {x.Message}");
    }
}

void List()
{
    ListDocumentsReply list = Call(OneMethod.ListDocuments, new Nothing(), ListDocumentsReply.Parser);
    Console.WriteLine($"Types: {string.Join(", ", list.TypeNames)}");
    foreach (DocumentInfo document in list.Documents)
        Console.WriteLine($"  {document.Id} {document.Type} '{document.Title}' {document.Path}{(document.Changed ? " (changed)" : "")}");
}

// Closes as a script would: a changed document is refused with the state's reason, then closed
// with its changes discarded.
void Close(DocumentInfo document) => Try("Close", () =>
{
    try
    {
        Call(OneMethod.Close, new CloseRequest { Id = document.Id }, Nothing.Parser);
        Console.WriteLine($"Close: '{document.Title}'");
    }
    catch (RefusalException x) when (x.Kind is RefusalKind.State)
    {
        Console.WriteLine($"Close refused (state): {x.Message}");
        Call(OneMethod.Close, new CloseRequest { Id = document.Id, Discard = true }, Nothing.Parser);
        Console.WriteLine($"Close with discard: '{document.Title}'");
    }
});

AppInfo info = Call(OneMethod.Info, new Nothing(), AppInfo.Parser);
Console.WriteLine($"Info: {info.Product} {info.Version} {info.BuildHash}");
List();

DocumentInfo created = null, opened = null;
Try("New", () =>
{
    string type = Call(OneMethod.ListDocuments, new Nothing(), ListDocumentsReply.Parser).TypeNames.FirstOrDefault() ?? "";
    created = Call(OneMethod.New, new NewRequest { Type = type }, DocumentInfo.Parser);
    Console.WriteLine($"New: '{created.Title}' {created.Id}");
});

if (args.Length > 0)
    Try("Open", () =>
    {
        opened = Call(OneMethod.Open, new OpenRequest { Path = Path.GetFullPath(args[0]) }, DocumentInfo.Parser);
        Console.WriteLine($"Open: '{opened.Title}'");
        List();
    });

if (created is not null)
{
    string path = Path.GetFullPath(args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), $"RemoteClient-{Environment.ProcessId}"));
    Try("Save As", () => Console.WriteLine($"Save As: {Call(OneMethod.SaveAs, new SaveAsRequest { Id = created.Id, Path = path }, DocumentInfo.Parser).Path}"));
    Close(created);
}

if (opened is not null)
    Close(opened);

List();
return 0;
