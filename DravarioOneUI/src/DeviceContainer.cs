/*
 * Records that pair a Type with a factory turning a Device or Document into a Control.
 */
using Avalonia.Controls;
using Dravario.One.Kernel;

namespace Dravario.One.UI;

public sealed record DeviceView(Type Of,
    Func<Device, Control> Make);

public sealed record DocumentView(Type Of,
    Func<Document, Control> Make);
