using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// Modal dialog over the main window that asks for the player name at first start.
/// </summary>
internal static class PlayerNamePrompt
{
    /// <summary>
    /// Returns the normalised name, or null when the dialog is cancelled.
    /// </summary>
    internal static string Ask(IWin32Window owner, string text)
    {
        using (Form dialog = new Form())
        {
            dialog.Text = "填写玩家名字";
            dialog.Font = new Font(Launcher.UiFont, 10F);
            dialog.ClientSize = new Size(380, 150);
            dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
            dialog.StartPosition = FormStartPosition.CenterParent;
            dialog.MaximizeBox = false;
            dialog.MinimizeBox = false;
            dialog.ShowInTaskbar = false;
            Label rule = new Label
            {
                Text = "请填写玩家名字（1–24 位英文字母或数字）。\r\n启动游戏前会写入联机 ID 配置。",
                Bounds = new Rectangle(16, 12, 348, 44)
            };
            TextBox box = new TextBox { Bounds = new Rectangle(16, 62, 348, 24), MaxLength = 24, Text = text ?? "" };
            Button ok = new Button { Text = "确定", DialogResult = DialogResult.OK, Bounds = new Rectangle(188, 104, 84, 32) };
            Button cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Bounds = new Rectangle(280, 104, 84, 32) };
            // OK stays disabled until the box holds a valid name.
            ok.Enabled = PlayerName.IsValid(PlayerName.Normalize(box.Text));
            box.TextChanged += delegate { ok.Enabled = PlayerName.IsValid(PlayerName.Normalize(box.Text)); };
            dialog.Controls.AddRange(new Control[] { rule, box, ok, cancel });
            dialog.AcceptButton = ok;
            dialog.CancelButton = cancel;
            if (dialog.ShowDialog(owner) != DialogResult.OK)
            {
                return null;
            }
            return PlayerName.Normalize(box.Text);
        }
    }
}
