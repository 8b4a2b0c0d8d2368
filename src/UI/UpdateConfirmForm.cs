/*
 * Builds the update prompt in code from UpdateInfo; its buttons only call the actions they are
 * given and do not close the form themselves.
 */
using selrivia.CloudCpmputerN.Update;

namespace selrivia.CloudCpmputerN.UI
{
    /// <summary>
    /// 更新确认窗口：显示标题、版本和说明，提供"立即更新"和"稍后"（强制更新时没有"稍后"）
    /// </summary>
    public class UpdateConfirmForm : Form
    {
        public UpdateConfirmForm(UpdateInfo info, Action onUpdate, Action onLater)
        {
            Text = "软件更新";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = MinimizeBox = false;
            // A forced update has no way out but updating: no "later" and no close box.
            ControlBox = !info.IsForceUpdate;
            ClientSize = new Size(420, 260);

            var text = new Label
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(12),
                Text = $"{info.Title}\r\n\r\n新版本: {info.VersionName}\r\n\r\n{info.Description}"
            };
            // RightToLeft flow puts the update button, added first, at the right edge, with later
            // to its left.
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
            var update = new Button { Text = "立即更新", AutoSize = true };
            update.Click += (s, e) => onUpdate();
            buttons.Controls.Add(update);
            if (!info.IsForceUpdate)
            {
                var later = new Button { Text = "稍后", AutoSize = true };
                later.Click += (s, e) => onLater();
                buttons.Controls.Add(later);
            }
            // The filling label is added before the bottom panel, so the panel takes its strip
            // first and the label fills what is left.
            Controls.Add(text);
            Controls.Add(buttons);
            // Enter triggers the update.
            AcceptButton = update;
        }
    }
}
