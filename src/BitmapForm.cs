/*
 * Reads the skin file's bytes as a PE image and walks its resource directory to collect every
 * bitmap resource: its name id, language, size and raw DIB bytes. It lists them and previews the
 * selected one. Preview and export rebuild a complete BMP in memory by putting a 14-byte file
 * header in front of the stored DIB. Replace and delete write the current bytes to a temp file and
 * change one resource there through the Win32 resource-update calls. They then read the file back,
 * trim trailing zero padding and reload the list from the new bytes. fileBytes is the copy every
 * action starts from, and ChangedBytes hands the changed copy back to the caller.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace PatchTool
{
    class BitmapForm : Form
    {
        /// <summary>
        /// Client size of the borderless window, also used by OnPaint for the background, the
        /// accent strip and the outer border.
        /// </summary>
        const int WW = 860, HH = 596;
        string filePath; DarkList list; ImageBox pic;
        byte[] fileBytes;
        /// <summary>
        /// Stays null until a replace or delete succeeds; after that it points at the same array as
        /// fileBytes, or at the restored bytes when a delete is rolled back.
        /// </summary>
        public byte[] ChangedBytes;
        /// <summary>
        /// id is the resource name id from the second directory level and langId the language id
        /// from the third. data is the resource payload, which starts with a BITMAPINFOHEADER, and
        /// width and height are read from its offsets 4 and 8.
        /// </summary>
        class BmpEntry { public int id, width, height, langId; public byte[] data; }
        /// <summary>
        /// Kept in the same order as list.Items, so list.SelectedIndex can index this list
        /// directly.
        /// </summary>
        List<BmpEntry> entries = new List<BmpEntry>();
        /// <summary>
        /// Status line drawn under the preview by OnPaint; set by loading, previewing and error
        /// paths.
        /// </summary>
        string infoText = "";
        FlatButton btnClose;

        /// <summary>
        /// Win32 resource-update trio; they must be called as Begin, Update, then End, and nothing
        /// reaches the file until EndUpdateResource is called with fDiscard false.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern IntPtr BeginUpdateResource(string pFileName, bool bDeleteExistingResources);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool UpdateResource(IntPtr hUpdate, IntPtr lpType, IntPtr lpName, ushort wLanguage, byte[] lpData, uint cbData);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool EndUpdateResource(IntPtr hUpdate, bool fDiscard);

        /// <summary>
        /// Used together in MouseDown so that dragging anywhere on the form moves the window.
        /// </summary>
        [DllImport("user32.dll")] static extern bool ReleaseCapture();
        [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, int msg, int w, int l);

        /// <summary>
        /// Builds a fixed-position layout, then parses the bytes last, because LoadBitmaps fills
        /// list and sets its selection, which must already exist.
        /// </summary>
        public BitmapForm(string path, byte[] bytes)
        {
            filePath = path; fileBytes = bytes;
            FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(WW, HH);
            BackColor = Theme.BgTop; DoubleBuffered = true;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Font = Theme.RegularFont(9);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch {}

            list = new DarkList(); list.SetBounds(30, 90, 194, 396); list.BackColor = Theme.Card;
            list.SelectionChanged += delegate { ShowSelected(); };
            Controls.Add(list);

            pic = new ImageBox(); pic.BackColor = Theme.Card; pic.SetBounds(256, 72, 582, 400);
            Controls.Add(pic);

            var btnReplace = new FlatButton(BtnKind.Primary, "替换为新图片");
            btnReplace.BackColor = Theme.BgFor(548, HH); btnReplace.SetBounds(256, 528, 183, 40); btnReplace.Click += delegate { ReplaceSelected(); }; Controls.Add(btnReplace);
            var btnExport = new FlatButton(BtnKind.Ghost, "导出选中位图");
            btnExport.BackColor = Theme.BgFor(548, HH); btnExport.SetBounds(455, 528, 183, 40); btnExport.Click += delegate { ExportSelected(); }; Controls.Add(btnExport);
            var btnDelete = new FlatButton(BtnKind.Danger, "删除位图");
            btnDelete.BackColor = Theme.BgFor(548, HH); btnDelete.SetBounds(654, 528, 183, 40); btnDelete.Click += delegate { DeleteSelected(); }; Controls.Add(btnDelete);
            btnClose = new FlatButton(BtnKind.Ghost, "关闭"); btnClose.BackColor = Theme.BgFor(29, 58); btnClose.SetBounds(744, 13, 90, 32);
            btnClose.Click += delegate { Close(); };
            Controls.Add(btnClose);

            // Releasing capture and sending WM_NCLBUTTONDOWN with HTCAPTION makes Windows treat
            // the press as a title-bar drag.
            MouseDown += delegate(object s, MouseEventArgs e) { if (e.Button == MouseButtons.Left) { ReleaseCapture(); SendMessage(Handle, 0xA1, 2, 0); } };
            KeyPreview = true; KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) Close(); };
            LoadBitmaps();
        }

        protected override CreateParams CreateParams
        {
            // Adds the CS_DROPSHADOW class style so the borderless window still casts a shadow.
            get { CreateParams p = base.CreateParams; p.ClassStyle |= 0x00020000; return p; }
        }
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // The rounded clip region is rebuilt here and on every resize so the corners stay cut
            // at a 14 px radius for the current size.
            using (var p = RoundRect.Path(new RectangleF(0, 0, Width, Height), 14))
                Region = new Region(p);
        }
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            using (var p = RoundRect.Path(new RectangleF(0, 0, Width, Height), 14))
                Region = new Region(p);
        }
        /// <summary>
        /// Left empty so no separate erase happens; OnPaint covers the whole client area with the
        /// gradient itself, which avoids flicker.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e) { }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias; g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit; g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            RoundRect.FillGrad(g, new RectangleF(0, 0, WW, HH), 14, Theme.BgTop, Theme.BgBot, 90);
            using (LinearGradientBrush gb = new LinearGradientBrush(new Rectangle(0, 0, WW, 2), Theme.WithAlpha(Theme.Accent, 120), Theme.WithAlpha(Theme.Accent2, 40), 0f))
                g.FillRectangle(gb, 0, 0, WW, 2);
            using (LinearGradientBrush lb = new LinearGradientBrush(new Rectangle(0, 57, WW, 2), Theme.WithAlpha(Theme.StrokeHi, 150), Color.Transparent, 0f))
                g.FillRectangle(lb, 0, 57, WW, 1);
            Draw.Text(g, "皮肤位图管理", Theme.BoldFont(12.5f), Theme.Text, 26, 14, 240, 30);
            Draw.Text(g, "预览 / 替换 / 导出 .kxl 里的位图资源", Theme.RegularFont(8), Theme.Dim, 26, 38, 300, 16);
            Draw.TextR(g, Path.GetFileName(filePath), Theme.RegularFont(8.5f), Theme.WithAlpha(Theme.Accent, 190), 300, 22, 420, 20);

            RoundRect.Fill(g, new RectangleF(20, 64, 214, 456), 12, Theme.Card);
            RoundRect.Stroke(g, new RectangleF(20, 64, 214, 456), 12, Theme.Stroke, 1f);
            Draw.Text(g, "位图资源", Theme.RegularFont(8.5f), Theme.Dim, 34, 70, 150, 16);
            // Item count comes from the list, which always matches entries after LoadBitmaps.
            Draw.Text(g, "共 " + (list == null ? 0 : list.Items.Count) + " 项 · 滚轮翻页", Theme.RegularFont(8), Theme.WithAlpha(Theme.Dim, 200), 34, 491, 186, 16);

            RoundRect.Fill(g, new RectangleF(246, 64, 594, 456), 12, Theme.Card);
            RoundRect.Stroke(g, new RectangleF(246, 64, 594, 456), 12, Theme.Stroke, 1f);
            // infoText wraps inside a 570×34 box under the preview, so long error messages are cut
            // off at two or three lines.
            Draw.Wrap(g, infoText, Theme.RegularFont(8.5f), Theme.Text2, 258, 482, 570, 34);
            RoundRect.Stroke(g, new RectangleF(0.5f, 0.5f, WW - 1, HH - 1), 14, Color.FromArgb(58, 78, 112), 1f);
        }

        /// <summary>
        /// Re-parses fileBytes from scratch, so the list always reflects the current working copy.
        /// An empty result or a parse exception is reported through infoText instead of a dialog.
        /// </summary>
        void LoadBitmaps()
        {
            list.Items.Clear();
            entries.Clear();
            try
            {
                EnumBitmaps(fileBytes, entries);
                for (int i = 0; i < entries.Count; i++)
                {
                    var e = entries[i];
                    ListItem it = new ListItem();
                    it.Title = "位图 #" + e.id;
                    it.Subtitle = e.width + " × " + e.height;
                    it.Tag = e;
                    list.Items.Add(it);
                }
                // Selects the first bitmap when there is one; otherwise the empty-skin message is
                // left for OnPaint.
                if (entries.Count > 0) list.SelectedIndex = 0;
                else infoText = "这个皮肤里没有找到位图资源。";
                list.Invalidate();
            }
            catch (Exception ex) { infoText = "读取位图失败：" + ex.Message; }
        }

        /// <summary>
        /// Checks the MZ signature, follows e_lfanew at offset 60 to the PE signature, and reads
        /// the section count and optional-header size from the file header. It finds the .rsrc
        /// section's raw offset and virtual address, then converts the resource directory RVA to a
        /// file offset. For example, a section at VA 0x5000, raw 0x3000, with directory RVA 0x5000
        /// gives root offset 0x3000. Any header that fails a bounds check returns with nothing
        /// added.
        /// </summary>
        void EnumBitmaps(byte[] b, List<BmpEntry> result)
        {
            if (b == null || b.Length < 64) return;
            if (b[0] != 0x4D || b[1] != 0x5A) return;
            int pe = BitConverter.ToInt32(b, 60);
            if (pe <= 0 || pe > b.Length - 24) return;
            if (BitConverter.ToInt32(b, pe) != 0x00004550) return;
            int sectCount = BitConverter.ToInt16(b, pe + 6);
            int optHdrSize = BitConverter.ToInt16(b, pe + 20);
            // Rejects headers with no sections, more than 96 (the format's limit), or no optional
            // header.
            if (sectCount <= 0 || sectCount > 96 || optHdrSize <= 0) return;
            int secBase = pe + 24 + optHdrSize;
            if (secBase <= 0 || secBase > b.Length) return;
            int rsrcRaw = 0, rsrcVA = 0;
            for (int i = 0; i < sectCount; i++)
            {
                // Each section header is 40 bytes: name at 0, VirtualAddress at 12,
                // PointerToRawData at 20.
                int off = secBase + i * 40;
                if (off + 40 > b.Length) return;
                string name = Encoding.ASCII.GetString(b, off, 8).TrimEnd('\0');
                // If several sections carry this name, the last one found wins.
                if (name == ".rsrc")
                {
                    rsrcRaw = BitConverter.ToInt32(b, off + 20);
                    rsrcVA = BitConverter.ToInt32(b, off + 12);
                }
            }
            if (rsrcRaw <= 0) return;
            ushort magic = BitConverter.ToUInt16(b, pe + 24);
            // Optional-header magic 0x10B means PE32, whose data directories start 96 bytes in;
            // otherwise the PE32+ layout puts them at 112. The resource directory is entry 2 of
            // 8-byte entries, hence the +16 below.
            int ddirPos = pe + 24 + (magic == 0x10B ? 96 : 112);
            if (ddirPos + 16 + 4 > b.Length) return;
            int rsrcDirVA = BitConverter.ToInt32(b, ddirPos + 16);
            int rootDirOff = rsrcRaw + (rsrcDirVA - rsrcVA);
            if (rootDirOff <= 0 || rootDirOff + 16 > b.Length) return;
            Walk(b, rootDirOff, rsrcRaw, rsrcVA, 0, result, 0);
        }

        /// <summary>
        /// Walks the three-level resource tree: type, then name, then language. Each directory has
        /// a 16-byte header with named and id entry counts at 12 and 14, followed by 8-byte
        /// entries. curId carries the name id down from level 1 so the language-level leaf can
        /// record it.
        /// </summary>
        void Walk(byte[] b, int dirOff, int rsrcRaw, int rsrcVA, int level, List<BmpEntry> result, int curId)
        {
            if (dirOff <= 0 || dirOff + 16 > b.Length) return;
            int named = BitConverter.ToUInt16(b, dirOff + 12);
            int ids = BitConverter.ToUInt16(b, dirOff + 14);
            int total = named + ids;
            for (int i = 0; i < total; i++)
            {
                int e = dirOff + 16 + i * 8;
                // Scanning of this directory stops at the first entry that would read past the
                // buffer.
                if (e + 8 > b.Length) return;
                int nameOrId = BitConverter.ToInt32(b, e);
                int dataOffRel = BitConverter.ToInt32(b, e + 4);
                if (level == 0)
                {
                    // Only resource type 2 (bitmaps) is followed; every other type is skipped.
                    if (nameOrId == 2)
                    {
                        // The high bit marks a subdirectory pointer; masking it off leaves an
                        // offset from the start of the resource section.
                        int subDir = rsrcRaw + (dataOffRel & 0x7FFFFFFF);
                        Walk(b, subDir, rsrcRaw, rsrcVA, 1, result, 0);
                    }
                }
                else if (level == 1)
                {
                    int subDir = rsrcRaw + (dataOffRel & 0x7FFFFFFF);
                    Walk(b, subDir, rsrcRaw, rsrcVA, 2, result, nameOrId);
                }
                else
                {
                    // Leaf entries point to a 16-byte data entry whose first two fields are the
                    // data RVA and size.
                    int langEntryOff = rsrcRaw + dataOffRel;
                    if (langEntryOff <= 0 || langEntryOff + 8 > b.Length) return;
                    int dataRVA = BitConverter.ToInt32(b, langEntryOff);
                    int dataSize = BitConverter.ToInt32(b, langEntryOff + 4);
                    if (dataSize <= 0 || dataSize > b.Length) return;
                    // Same RVA-to-file-offset mapping as for the root, assuming the data lies in
                    // the .rsrc section.
                    int dataFileOff = rsrcRaw + (dataRVA - rsrcVA);
                    if (dataFileOff <= 0 || dataFileOff + dataSize > b.Length) return;
                    byte[] dib = new byte[dataSize];
                    Array.Copy(b, dataFileOff, dib, 0, dataSize);
                    if (dib.Length < 12) return;
                    // Height is taken as stored, so a top-down DIB shows a negative height in the
                    // list.
                    int width = BitConverter.ToInt32(dib, 4);
                    int height = BitConverter.ToInt32(dib, 8);
                    BmpEntry r = new BmpEntry();
                    r.id = curId; r.width = width; r.height = height; r.langId = nameOrId; r.data = dib;
                    result.Add(r);
                }
            }
        }

        /// <summary>
        /// Guards against an index outside entries, then prepends a BITMAPFILEHEADER: "BM", total
        /// size, two reserved shorts and the pixel offset from PixelOffset. For example, a
        /// 1,240-byte DIB gives a declared size of 1,254.
        /// </summary>
        void ShowSelected()
        {
            if (list.SelectedIndex < 0 || list.SelectedIndex >= entries.Count) return;
            BmpEntry e = entries[list.SelectedIndex];
            try
            {
                MemoryStream bmp = new MemoryStream();
                BinaryWriter bw = new BinaryWriter(bmp);
                bw.Write((byte)0x42); bw.Write((byte)0x4D);
                bw.Write(e.data.Length + 14); bw.Write((short)0); bw.Write((short)0); bw.Write(PixelOffset(e.data));
                bw.Write(e.data);
                bw.Flush();
                // The decoded image is copied into a new Bitmap because GDI+ images from
                // FromStream need their stream alive, and this stream is disposed at once.
                using (var ms = new MemoryStream(bmp.ToArray()))
                using (var img = Image.FromStream(ms))
                    pic.Img = new Bitmap(img);
                infoText = "位图 #" + e.id + "    尺寸 " + e.width + " × " + e.height + "    数据 " + e.data.Length + " 字节    lang " + e.langId;
            }
            catch (Exception ex)
            {
                infoText = "预览失败：" + ex.Message;
            }
            Invalidate();
        }

        /// <summary>
        /// Where the pixels start in a BMP built from this DIB: the 14-byte file header, the info
        /// header (40 bytes, or 108/124 for V4/V5), then the colour table. A 12-byte core header
        /// has three-byte entries; otherwise entries are four bytes, biClrUsed of them or 2^bits
        /// up to 8 bits, and BI_BITFIELDS after a 40-byte header adds three masks. For example,
        /// an 8-bit DIB with a full palette gives 14 + 40 + 1,024 = 1,078.
        /// </summary>
        static int PixelOffset(byte[] dib)
        {
            int size = BitConverter.ToInt32(dib, 0);
            if (size == 12) return 14 + 12 + (BitConverter.ToInt16(dib, 10) <= 8 ? 3 << BitConverter.ToInt16(dib, 10) : 0);
            int bits = BitConverter.ToInt16(dib, 14), used = BitConverter.ToInt32(dib, 32);
            int colours = used != 0 ? used : (bits <= 8 ? 1 << bits : 0);
            if (size == 40 && BitConverter.ToInt32(dib, 16) == 3) colours += 3;
            return 14 + size + colours * 4;
        }

        /// <summary>
        /// Converts the chosen picture to a 24-bit DIB, writes it over the selected resource in a
        /// temp copy, then reloads and reselects it. The order matters: the conversion must succeed
        /// before any file is touched.
        /// </summary>
        void ReplaceSelected()
        {
            if (list.SelectedIndex < 0) { DarkMsg.Show(this, "先选一个位图", "请在左侧列表里选择要替换的位图。", MsgKind.Warn); return; }
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Filter = "图片|*.png;*.jpg;*.jpeg;*.bmp;*.gif";
            ofd.Title = "选择用来替换的图片";
            if (ofd.ShowDialog() != DialogResult.OK) return;
            BmpEntry e = entries[list.SelectedIndex];
            byte[] newDib;
            bool hadAlpha = false;
            int srcW = 0, srcH = 0;
            try
            {
                // FromFile keeps the source file locked until the image is disposed, so it lives
                // only inside this using block.
                using (Image src = Image.FromFile(ofd.FileName))
                {
                    srcW = src.Width; srcH = src.Height;
                    hadAlpha = HasRealAlpha(src);
                    // Drawing onto a black-cleared 24-bit canvas flattens any transparency onto
                    // black, since the canvas has no alpha channel.
                    using (Bitmap bmp = new Bitmap(src.Width, src.Height, PixelFormat.Format24bppRgb))
                    {
                        using (Graphics g = Graphics.FromImage(bmp))
                        {
                            g.Clear(Color.Black);
                            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                            g.DrawImage(src, new Rectangle(0, 0, src.Width, src.Height));
                        }
                        MemoryStream ms = new MemoryStream();
                        // A saved BMP is a 14-byte file header followed by the DIB; the DIB alone
                        // is what a bitmap resource stores, so the first 14 bytes are dropped.
                        bmp.Save(ms, ImageFormat.Bmp);
                        byte[] full = ms.ToArray();
                        if (full.Length <= 14) throw new Exception("图片转换失败");
                        newDib = new byte[full.Length - 14];
                        Array.Copy(full, 14, newDib, 0, newDib.Length);
                    }
                }
            }
            catch (Exception ex)
            {
                DarkMsg.Show(this, "图片读取失败", ex.Message, MsgKind.Error);
                return;
            }
            string tmp = MainForm.TempFile("patch_bmp_", ".kxl");
            try { File.WriteAllBytes(tmp, fileBytes); }
            catch (Exception ex) { MainForm.QuietDelete(tmp); DarkMsg.Show(this, "无法建立临时副本", ex.Message, MsgKind.Error); return; }
            // Passing false keeps all other resources, so only the entry updated below changes.
            IntPtr hUpd = BeginUpdateResource(tmp, false);
            if (hUpd == IntPtr.Zero)
            {
                MainForm.QuietDelete(tmp);
                DarkMsg.Show(this, "无法写入资源", "系统拒绝了这次资源更新操作。", MsgKind.Error);
                return;
            }
            IntPtr rtBitmap = new IntPtr(2);
            // Reusing the entry's type, id and language replaces the existing data instead of
            // adding a second language variant.
            bool ok = UpdateResource(hUpd, rtBitmap, new IntPtr(e.id), (ushort)e.langId, newDib, (uint)newDib.Length);
            // Read straight after UpdateResource, before EndUpdateResource can overwrite the
            // thread's last error.
            int err = Marshal.GetLastWin32Error();
            // A failed commit leaves the temp copy unchanged, so it counts as a failed replace.
            if (!EndUpdateResource(hUpd, false) && ok) { ok = false; err = Marshal.GetLastWin32Error(); }
            if (!ok)
            {
                MainForm.QuietDelete(tmp);
                DarkMsg.Show(this, "替换失败", "Win32 错误码：" + err, MsgKind.Error);
                return;
            }
            byte[] result;
            // The finally block removes the temp file on both the success and the failure path.
            try { result = TrimZeroTail(File.ReadAllBytes(tmp)); }
            catch (Exception ex) { MainForm.QuietDelete(tmp); DarkMsg.Show(this, "读取结果失败", ex.Message, MsgKind.Error); return; }
            finally { MainForm.QuietDelete(tmp); }
            fileBytes = result;
            ChangedBytes = fileBytes;
            LoadBitmaps();
            // Reselects the first entry with the replaced id, whatever its language.
            for (int i = 0; i < list.Items.Count; i++)
            {
                if (list.Items[i].Tag != null)
                {
                    BmpEntry be = (BmpEntry)list.Items[i].Tag;
                    if (be.id == e.id) { list.SelectedIndex = i; break; }
                }
            }
            ShowSelected();
            string extra = "";
            if (hadAlpha)
                extra += "\n\n原图有透明区域，皮肤位图不支持透明，已按黑色底压平。";
            // Compares the new picture's size against the old resource's size from before the
            // replacement.
            if (srcW != e.width || srcH != e.height)
                extra += "\n\n新图 " + srcW + " × " + srcH + "，原位图 " + e.width + " × " + e.height + "。调音台里会按它自己的位置显示，尺寸差太多可能被拉伸或裁掉。";
            DarkMsg.Show(this, "替换成功", "位图 #" + e.id + " 已替换（" + newDib.Length + " 字节）。" + extra + "\n\n回到主窗口点「开始替换并另存为」保存成文件。", MsgKind.Ok);
        }

        /// <summary>
        /// Renders the image onto a fully transparent 32-bit ARGB canvas and scans the alpha byte,
        /// the fourth of each BGRA pixel, for any value under 250. An opaque JPEG gives 255
        /// everywhere and returns false; any exception also returns false.
        /// </summary>
        static bool HasRealAlpha(Image img)
        {
            try
            {
                using (Bitmap chk = new Bitmap(img.Width, img.Height, PixelFormat.Format32bppArgb))
                {
                    using (Graphics g = Graphics.FromImage(chk))
                    {
                        g.Clear(Color.Transparent);
                        g.DrawImage(img, new Rectangle(0, 0, img.Width, img.Height));
                    }
                    BitmapData bd = chk.LockBits(new Rectangle(0, 0, chk.Width, chk.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                    try
                    {
                        int stride = bd.Stride;
                        int h = chk.Height;
                        // Copied row by row using the stride, since rows may be padded past Width
                        // × 4 bytes.
                        byte[] buf = new byte[stride * h];
                        Marshal.Copy(bd.Scan0, buf, 0, buf.Length);
                        for (int y = 0; y < h; y++)
                        {
                            int row = y * stride;
                            for (int x = 0; x < chk.Width; x++)
                            {
                                if (buf[row + x * 4 + 3] < 250) return true;
                            }
                        }
                    }
                    finally { chk.UnlockBits(bd); }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Finds where the furthest section's raw data ends, rounds that up to FileAlignment
        /// (optional header offset 36), and cuts the file there only if every byte after the
        /// section data is zero. For example, section end 0x5A30 with alignment 0x200 gives 0x5C00.
        /// A zero-filled 0x6000-byte file then shrinks to 0x5C00.
        /// </summary>
        static byte[] TrimZeroTail(byte[] b)
        {
            try
            {
                int pe = BitConverter.ToInt32(b, 60);
                int nSec = BitConverter.ToInt16(b, pe + 6);
                int optSize = BitConverter.ToInt16(b, pe + 20);
                int secBase = pe + 24 + optSize;
                int fileAlign = BitConverter.ToInt32(b, pe + 24 + 36);
                // Falls back to 0x200 when the alignment field is zero, negative or above 0x2000.
                if (fileAlign <= 0 || fileAlign > 0x2000) fileAlign = 0x200;
                int maxEnd = 0;
                for (int i = 0; i < nSec; i++)
                {
                    int o = secBase + i * 40;
                    int raw = BitConverter.ToInt32(b, o + 16);
                    int rawOff = BitConverter.ToInt32(b, o + 20);
                    if (raw > 0) maxEnd = Math.Max(maxEnd, rawOff + raw);
                }
                // Returns the input unchanged when no section has raw data or the sections already
                // reach the end.
                if (maxEnd <= 0 || maxEnd >= b.Length) return b;
                int want = ((maxEnd + fileAlign - 1) / fileAlign) * fileAlign;
                if (want >= b.Length) return b;
                for (int i = maxEnd; i < b.Length; i++)
                    if (b[i] != 0) return b;
                byte[] dst = new byte[want];
                Array.Copy(b, dst, want);
                return dst;
            }
            catch { return b; }
        }

        /// <summary>
        /// Deletes by calling UpdateResource with null data and size 0 on a temp copy. It then
        /// re-parses the result to verify that the same id and language pair is gone.
        /// </summary>
        void DeleteSelected()
        {
            if (list.SelectedIndex < 0 || list.SelectedIndex >= entries.Count)
            {
                DarkMsg.Show(this, "先选一个位图", "请在左侧列表里选择要删除的位图。", MsgKind.Warn);
                return;
            }
            BmpEntry bmp = entries[list.SelectedIndex];
            string info = "要从这个皮肤里删掉「位图 #" + bmp.id + "」（" + bmp.width + " × " + bmp.height + "，" + bmp.data.Length + " 字节）吗？\n\n删错关键位图会让调音台显示异常，建议先「导出选中位图」留个备份。\n\n删除只改当前这份副本，回到主窗口点「开始替换并另存为」才会真正写进文件。";
            // The confirm dialog switches to error styling when this is the last bitmap in the
            // skin.
            if (entries.Count <= 1) info += "\n\n注意：这是皮肤里最后一个位图，删掉后调音台可能显示异常。";
            if (!DarkMsg.Confirm(this, "删除位图", info, "确认删除", entries.Count <= 1 ? MsgKind.Error : MsgKind.Warn)) return;
            int curId = bmp.id, curLang = bmp.langId;
            // Held so the working copy can be restored if the deletion turns out not to have taken
            // effect.
            byte[] beforeBytes = fileBytes;
            string tmp = Path.Combine(Path.GetTempPath(), "del_bmp_" + Guid.NewGuid().ToString("N") + ".kxl");
            try { File.WriteAllBytes(tmp, fileBytes); }
            catch (Exception ex) { DarkMsg.Show(this, "无法建立临时副本", ex.Message, MsgKind.Error); return; }
            bool ok = false; int err = 0;
            IntPtr hUpd = BeginUpdateResource(tmp, false);
            if (hUpd != IntPtr.Zero)
            {
                IntPtr rtBitmap = new IntPtr(2);
                ok = UpdateResource(hUpd, rtBitmap, new IntPtr(curId), (ushort)curLang, null, 0);
                err = Marshal.GetLastWin32Error();
                if (!EndUpdateResource(hUpd, false) && ok) { ok = false; err = Marshal.GetLastWin32Error(); }
            }
            if (!ok)
            {
                try { File.Delete(tmp); } catch {}
                DarkMsg.Show(this, "删除失败", "系统没有完成这次资源删除（Win32 错误码：" + err + "）。文件没有被改动。", MsgKind.Error);
                return;
            }
            try
            {
                fileBytes = TrimZeroTail(File.ReadAllBytes(tmp));
                ChangedBytes = fileBytes;
            }
            catch (Exception ex)
            {
                try { File.Delete(tmp); } catch {}
                DarkMsg.Show(this, "读取结果失败", ex.Message, MsgKind.Error);
                return;
            }
            try { File.Delete(tmp); } catch {}
            int oldSel = list.SelectedIndex;
            LoadBitmaps();
            int remain = 0;
            // Counts entries still matching both id and language; any match means the resource
            // survived, so fileBytes and ChangedBytes are reset to the pre-delete copy.
            for (int i = 0; i < entries.Count; i++)
                if (entries[i].id == curId && entries[i].langId == curLang) remain++;
            if (remain > 0)
            {
                fileBytes = beforeBytes;
                ChangedBytes = beforeBytes;
                LoadBitmaps();
                DarkMsg.Show(this, "删除未生效", "资源仍然留在文件里，已还原改动。", MsgKind.Error);
                return;
            }
            if (list.Items.Count > 0)
            {
                // Keeps the selection at the same position, clamped to the shortened list; for
                // example, deleting the last of five items selects index 3.
                list.SelectedIndex = Math.Min(oldSel, list.Items.Count - 1);
                ShowSelected();
            }
            else
            {
                pic.Img = null;
                infoText = "这个皮肤里已经没有被位图资源了。";
                Invalidate();
            }
            DarkMsg.Show(this, "已删除", "位图 #" + curId + " 已从这个皮肤里删除。\n回到主窗口点「开始替换并另存为」保存成文件。", MsgKind.Ok);
        }

        /// <summary>
        /// Rebuilds a full BMP from the stored DIB, the same way ShowSelected does, and lets GDI+
        /// re-encode it.
        /// </summary>
        void ExportSelected()
        {
            if (list.SelectedIndex < 0) { DarkMsg.Show(this, "先选一个位图", "请在左侧列表里选择要导出的位图。", MsgKind.Warn); return; }
            BmpEntry e = entries[list.SelectedIndex];
            SaveFileDialog sfd = new SaveFileDialog();
            sfd.FileName = "位图_" + e.id + ".png";
            sfd.Filter = "PNG 图片|*.png|BMP 图片|*.bmp";
            if (sfd.ShowDialog() != DialogResult.OK) return;
            try
            {
                MemoryStream bmp = new MemoryStream();
                BinaryWriter bw = new BinaryWriter(bmp);
                bw.Write((byte)0x42); bw.Write((byte)0x4D);
                bw.Write(e.data.Length + 14); bw.Write((short)0); bw.Write((short)0); bw.Write(PixelOffset(e.data));
                bw.Write(e.data);
                bw.Flush();
                using (Image img = Image.FromStream(new MemoryStream(bmp.ToArray())))
                {
                    // The chosen file name's extension decides the format: a name ending in .png
                    // (any case) is saved as PNG, and everything else as BMP.
                    if (sfd.FileName.ToLower().EndsWith(".png"))
                        img.Save(sfd.FileName, ImageFormat.Png);
                    else
                        img.Save(sfd.FileName, ImageFormat.Bmp);
                }
                DarkMsg.Show(this, "导出成功", sfd.FileName, MsgKind.Ok);
            }
            catch (Exception ex) { DarkMsg.Show(this, "导出失败", ex.Message, MsgKind.Error); }
        }
    }
}
