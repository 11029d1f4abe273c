/*
 * Avalonia view that loads its markup, then has every download row built in code.
 */
using System;
using Avalonia.Controls;
using Vallevan.App.ViewModels;

namespace Vallevan.App.Views;

public partial class DownloadsView : UserControl
{
    private static Action<object> ui;

    public DownloadsView()
    {
        // This must run first, because it loads the markup that creates RowList.
        InitializeComponent();
        // Rows are built in code (DownloadsView.Rows.axaml.cs).
        RowList.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<object>((_, _) => BuildDownloadRow());
    }
}
