using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Chrome;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Dravario.One.Flim.BarleyFlim;
using Dravario.One.UI;
using Dravario.UI.Avalonia;
using ListBox = Avalonia.Controls.ListBox;

namespace Dravario.One.Flim.UI;

public partial class FlimView : UserControl, ITabMenus
{
}
