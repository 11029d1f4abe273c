/*
 * Holds one shared template that builds stack panels spaced 12 units apart.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Vallevan.App.ViewModels;
using Vallevan.App.Services;

namespace Vallevan.App.Views;

public partial class PhonesView : UserControl
{
    /// <summary>
    /// Each Build call runs the lambda again, so every caller gets its own new panel.
    /// </summary>
    private static readonly ITemplate<Panel?> PhonesPanelTemplate =
        new FuncTemplate<Panel?>(() => new StackPanel { Spacing = 12 });
}
