/*
 * The print preview dialog of the print-confirm helper. It shows the role, the printer and the
 * job summary above the ticket text in a read-only monospaced box. Where mode selection is allowed,
 * a choice between the delta ticket (only the changes) and the full ticket starts at the default
 * mode and swaps the preview. Print is the AcceptButton (DialogResult.OK) and Cancel the
 * CancelButton. Compiled into the helper only.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SolsaRex.Service.Printing;

internal sealed class PrintPreviewForm : Form
{
    private readonly TextBox _preview;
    private readonly RadioButton? _deltaOption;
    private readonly string _previewText;
    private readonly string? _deltaPreviewText;
    private readonly string? _fullPreviewText;

    public PrintPreviewForm(
        string role,
        string printerName,
        string summary,
        string previewText,
        bool allowModeSelection,
        PrintModePreference defaultMode,
        string? deltaPreviewText,
        string? fullPreviewText)
    {
        _previewText = previewText;
        _deltaPreviewText = deltaPreviewText;
        _fullPreviewText = fullPreviewText;

        Text = "SolsaRex Print Preview";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(560, 640);
        MinimizeBox = false;
        TopMost = true;

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(8) };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        layout.Controls.Add(new Label
        {
            AutoSize = true,
            Text = $"Role: {role}{Environment.NewLine}Printer: {printerName}{Environment.NewLine}{summary}"
        }, 0, 0);

        if (allowModeSelection)
        {
            var modes = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
            _deltaOption = new RadioButton { AutoSize = true, Text = "&Delta (changes only)", Checked = defaultMode == PrintModePreference.Delta };
            var fullOption = new RadioButton { AutoSize = true, Text = "&Full ticket", Checked = defaultMode != PrintModePreference.Delta };
            _deltaOption.CheckedChanged += (_, __) => _preview!.Text = ToDisplayText(CurrentPreviewText());
            modes.Controls.Add(_deltaOption);
            modes.Controls.Add(fullOption);
            layout.Controls.Add(modes, 0, 1);
        }

        _preview = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            WordWrap = false,
            ScrollBars = ScrollBars.Both,
            Font = new Font(FontFamily.GenericMonospace, 10f),
            Text = ToDisplayText(CurrentPreviewText())
        };
        layout.Controls.Add(_preview, 0, 2);

        var printButton = new Button { Text = "&Print", DialogResult = DialogResult.OK, AutoSize = true };
        var cancelButton = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        buttons.Controls.Add(cancelButton);
        buttons.Controls.Add(printButton);
        layout.Controls.Add(buttons, 0, 3);

        Controls.Add(layout);
        AcceptButton = printButton;
        CancelButton = cancelButton;
        ActiveControl = printButton;
    }

    /// <summary>
    /// Delta or Full where the choice was shown, else ConfigDefault.
    /// </summary>
    public PrintModePreference SelectedPrintMode =>
        _deltaOption == null
            ? PrintModePreference.ConfigDefault
            : _deltaOption.Checked ? PrintModePreference.Delta : PrintModePreference.Full;

    private string CurrentPreviewText() =>
        SelectedPrintMode switch
        {
            PrintModePreference.Delta => _deltaPreviewText ?? _previewText,
            PrintModePreference.Full => _fullPreviewText ?? _previewText,
            _ => _previewText
        };

    private static string ToDisplayText(string text) =>
        text.Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
}
