using System.Reactive;
using System.Reactive.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.ReactiveUI;
using PWGClient.ViewModels;
using ReactiveUI;

namespace Tabula.PWGClient.Views;

public partial class EntityFieldView : UserControl
{
}
