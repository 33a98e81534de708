// What this is: a script's view of a running Dravario One. It finds the program through the
// wood registry, connects to its socket and calls Info, ListDocuments, New, Open, Save As and
// Close, printing each answer or refusal. An opened recording is analysed through the FLIM
// methods: its state, pixel size, frames, a region, a fit, the intensity image and the results.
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
TReply Call<TReply>(Enum method, IMessage request, MessageParser<TReply> parser) where TReply : IMessage<TReply>
{
    ulong id = ++calls;
    connection.Request(id, Convert.ToUInt32(method), request.ToByteArray());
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

// A FLIM verb answers with the analysis' state once it has settled.
void Flim(string what, FlimMethod method, IMessage request) => Try(what, () =>
{
    FlimState state = Call(method, request, FlimState.Parser);
    Console.WriteLine($"{what}: {state.Frames.Count} frame(s), regions [{string.Join(", ", state.Frames[state.ActiveFrame].Regions)}]{(state.Problem.Length > 0 ? $", problem: {state.Problem}" : "")}");
});

if (opened is { Type: "FLIM" })
{
    string id = opened.Id;
    Flim("GetState", FlimMethod.GetState, new DocumentRequest { Id = id });
    Flim("SetPixelSize 2", FlimMethod.SetPixelSize, new IntRequest { Id = id, Value = 2 });
    Flim("SplitFrames 50 ms", FlimMethod.SplitFrames, new SplitRequest { Id = id, DurationMs = 50 });
    Flim("AddRegion", FlimMethod.AddRegion, new AddRegionRequest
    {
        Id = id,
        Outline = new RegionOutline { Shape = RegionShape.Ellipse, Points = { new DetectorPoint { X = 8, Y = 8 }, new DetectorPoint { X = 40, Y = 40 } } },
    });
    // A fit needs the licence: without one it is refused.
    Try("Fit", () =>
    {
        JobState job = Call(FlimMethod.Fit, new FitRequest { Id = id, All = true }, JobState.Parser);
        Console.WriteLine($"Fit: {job.Done} of {job.Total} fitted{(job.Said.Length > 0 ? $": {job.Said}" : "")}");
    });
    Try("GetArray", () =>
    {
        ArrayReply intensity = Call(FlimMethod.GetArray, new ArrayRequest { Id = id, Name = "intensity" }, ArrayReply.Parser);
        Console.WriteLine($"GetArray intensity: {intensity.Dtype} [{string.Join(" x ", intensity.Shape)}], {intensity.Data.Length} bytes");
    });
    Try("Results", () => Console.Write($"Results:\n{Call(FlimMethod.Results, new DocumentRequest { Id = id }, ResultsReply.Parser).Csv}"));
}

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
