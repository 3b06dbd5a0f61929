namespace ObbeTra.Setup;

/// <summary>What the setup's lines call and net48 lacks.</summary>
internal static class Compat
{
    private const string HintName = "ObdanorPlaceholder";

    extension(TextBox box)
    {
        /// <summary>
        /// .NET Core's TextBox.PlaceholderText: a grey hint shown while the box is empty. It is a
        /// label over the box, never its Text.
        /// </summary>
        public string PlaceholderText
        {
            get => box.Controls[HintName]?.Text ?? "";
            set
            {
                if (box.Controls[HintName] is not Label hint)
                {
                    hint = new Label
                    {
                        Name = HintName, Dock = DockStyle.Fill, AutoSize = false, Cursor = Cursors.IBeam,
                        ForeColor = SystemColors.GrayText, BackColor = Color.Transparent,
                    };
                    hint.Click += (_, _) => box.Focus();
                    box.TextChanged += (_, _) => hint.Visible = box.TextLength == 0;
                    box.Controls.Add(hint);
                }
                hint.Text = value;
                hint.Visible = box.TextLength == 0;
            }
        }
    }
}
