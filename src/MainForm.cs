/*
 * The main window: opens a .kxl skin into memory, hands its bytes to the bitmap manager and takes
 * the changed copy back, then writes the current bytes to a new file with 「开始替换并另存为」. It
 * also holds the temp-file helpers the dialogs share.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace PatchTool
{
    class MainForm : Form
    {
        const int WW = 540, HH = 280;
        string filePath;
        /// <summary>
        /// The working copy of the skin; the bitmap manager's changes replace it, and only the
        /// save button writes it to disk.
        /// </summary>
        byte[] fileBytes;
        bool changed;

        public MainForm()
        {
            Text = "PatchTool 皮肤工具"; FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen; ClientSize = new Size(WW, HH);
            BackColor = Theme.BgTop; DoubleBuffered = true; Font = Theme.RegularFont(9);
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);

            var btnOpen = new FlatButton(BtnKind.Ghost, "打开皮肤");
            btnOpen.BackColor = Theme.BgFor(220, HH); btnOpen.SetBounds(20, 200, 150, 40); btnOpen.Click += delegate { OpenSkin(); }; Controls.Add(btnOpen);
            var btnBitmaps = new FlatButton(BtnKind.Ghost, "位图管理");
            btnBitmaps.BackColor = Theme.BgFor(220, HH); btnBitmaps.SetBounds(186, 200, 150, 40); btnBitmaps.Click += delegate { OpenBitmaps(); }; Controls.Add(btnBitmaps);
            var btnSave = new FlatButton(BtnKind.Primary, "开始替换并另存为");
            btnSave.BackColor = Theme.BgFor(220, HH); btnSave.SetBounds(352, 200, 168, 40); btnSave.Click += delegate { SaveAs(); }; Controls.Add(btnSave);
        }

        protected override void OnPaintBackground(PaintEventArgs e) { }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias; g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            using (LinearGradientBrush bg = new LinearGradientBrush(new Rectangle(0, 0, WW, HH), Theme.BgTop, Theme.BgBot, 90f))
                g.FillRectangle(bg, 0, 0, WW, HH);
            Draw.Text(g, "调音台皮肤修改", Theme.BoldFont(12.5f), Theme.Text, 24, 14, 300, 30);
            Draw.Text(g, "打开 .kxl 皮肤，管理里面的位图，再另存为新文件", Theme.RegularFont(8), Theme.Dim, 24, 42, 400, 16);
            RoundRect.Fill(g, new RectangleF(20, 76, WW - 40, 104), 12, Theme.Card);
            RoundRect.Stroke(g, new RectangleF(20, 76, WW - 40, 104), 12, Theme.Stroke, 1f);
            Draw.Text(g, "当前皮肤", Theme.RegularFont(8.5f), Theme.Dim, 36, 86, 200, 18);
            if (fileBytes == null)
                Draw.Text(g, "还没有打开皮肤，先点「打开皮肤」。", Theme.RegularFont(9.5f), Theme.Text2, 36, 112, WW - 72, 24);
            else
            {
                Draw.Text(g, Path.GetFileName(filePath), Theme.BoldFont(10), Theme.WithAlpha(Theme.Accent, 220), 36, 110, WW - 72, 24);
                Draw.Text(g, fileBytes.Length + " 字节" + (changed ? "    有未保存的改动" : ""), Theme.RegularFont(8.5f), Theme.Text2, 36, 140, WW - 72, 20);
            }
        }

        void OpenSkin()
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Filter = "皮肤文件|*.kxl|所有文件|*.*";
            ofd.Title = "打开皮肤";
            if (ofd.ShowDialog() != DialogResult.OK) return;
            try { fileBytes = File.ReadAllBytes(ofd.FileName); }
            catch (Exception ex) { DarkMsg.Show(this, "打开失败", ex.Message, MsgKind.Error); return; }
            filePath = ofd.FileName; changed = false;
            Invalidate();
        }

        /// <summary>
        /// Warns and returns true while no skin is open, for the buttons that need one.
        /// </summary>
        bool NoSkin()
        {
            if (fileBytes == null) DarkMsg.Show(this, "还没有打开皮肤", "请先点「打开皮肤」选一个 .kxl 文件。", MsgKind.Warn);
            return fileBytes == null;
        }

        void OpenBitmaps()
        {
            if (NoSkin()) return;
            using (BitmapForm f = new BitmapForm(filePath, fileBytes))
            {
                f.ShowDialog(this);
                // ChangedBytes stays null when nothing was replaced or deleted.
                if (f.ChangedBytes != null) { fileBytes = f.ChangedBytes; changed = true; }
            }
            Invalidate();
        }

        void SaveAs()
        {
            if (NoSkin()) return;
            SaveFileDialog sfd = new SaveFileDialog();
            sfd.FileName = Path.GetFileNameWithoutExtension(filePath) + "_new.kxl";
            sfd.Filter = "皮肤文件|*.kxl|所有文件|*.*";
            if (sfd.ShowDialog() != DialogResult.OK) return;
            try { File.WriteAllBytes(sfd.FileName, fileBytes); }
            catch (Exception ex) { DarkMsg.Show(this, "保存失败", ex.Message, MsgKind.Error); return; }
            changed = false;
            Invalidate();
            DarkMsg.Show(this, "保存成功", sfd.FileName, MsgKind.Ok);
        }

        /// <summary>
        /// A fresh path in the temp folder; nothing is created there yet.
        /// </summary>
        public static string TempFile(string prefix, string ext)
        {
            return Path.Combine(Path.GetTempPath(), prefix + Guid.NewGuid().ToString("N") + ext);
        }
        public static void QuietDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch {}
        }
    }
}
