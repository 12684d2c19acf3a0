/*
 * Drives PatchTool the way a user does: through the windows' own buttons, with every file dialog
 * and message box answered from a WinForms Timer. The fixtures are resource-only DLLs made with
 * mingw-w64 windres and ld. skin.kxl (PE32) holds bitmaps #1 48×32 24-bit, #2 16×12 8-bit and
 * #7 20×10 32-bit, all in language 0x804, plus RCDATA CONFIG, a string table and version info.
 * skin64.kxl (PE32+) holds #3 in languages 0x409 and 0x804, #4 and RCDATA LOGO, and has a .reloc
 * section after .rsrc.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace PatchTool.Tests
{
    public class PatchToolTests : IDisposable
    {
        /// <summary>
        /// Titles of the windows the timer answered, in order.
        /// </summary>
        List<string> seen = new List<string>();
        Queue<Action<Form>> answers = new Queue<Action<Form>>();
        HashSet<Form> known = new HashSet<Form>();
        Dictionary<Form, DateTime> shown = new Dictionary<Form, DateTime>();
        Timer timer = new Timer { Interval = 50 };
        string dir = Path.Combine(Path.GetTempPath(), "pt_" + Guid.NewGuid().ToString("N"));

        public PatchToolTests()
        {
            Directory.CreateDirectory(dir);
            // Each new window gets the next answer; one that nobody expected is closed, so a
            // test fails on its log instead of hanging.
            timer.Tick += delegate
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (!f.Visible || known.Contains(f)) continue;
                    // Mono's file dialog fills its view on another thread, and a click before it
                    // settles can hang; so a window is answered once it has stood for a while.
                    if (!shown.ContainsKey(f)) shown[f] = DateTime.Now;
                    if (DateTime.Now - shown[f] < TimeSpan.FromMilliseconds(300)) continue;
                    known.Add(f);
                    seen.Add(f.Text);
                    Action<Form> a = answers.Count > 0 ? answers.Dequeue() : x => x.Close();
                    f.BeginInvoke((Action)delegate { try { a(f); } catch (Exception ex) { seen.Add("! " + ex); f.Close(); } });
                }
            };
            timer.Start();
        }
        public void Dispose()
        {
            timer.Dispose();
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.Dispose();
            Directory.Delete(dir, true);
        }

        static Action<Form> Pick(string path)
        {
            return f => { f.Controls.OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path; f.Controls.OfType<Button>().First(b => b.Text == "Open" || b.Text == "Save").PerformClick(); };
        }
        static void Ok(Form f) { f.AcceptButton.PerformClick(); }
        static void Cancel(Form f) { f.Controls.OfType<Button>().First(b => b.DialogResult == DialogResult.Cancel || b.Text == "Cancel").PerformClick(); }
        static object Field(object o, string name) { return o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(o); }
        static void Call(object o, string name, params object[] args) { o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, args); }
        static void Click(Form f, string text) { f.Controls.OfType<FlatButton>().Single(b => b.Text == text).PerformClick(); }
        static DarkList List(Form f) { return f.Controls.OfType<DarkList>().Single(); }
        static string[] Rows(Form f) { return List(f).Items.Select(i => i.Title + " " + i.Subtitle + " " + Field(i.Tag, "langId")).ToArray(); }
        static string Fixture(string name) { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "fixtures", name); }

        BitmapForm Manager(byte[] bytes)
        {
            var f = new BitmapForm("skin.kxl", bytes);
            known.Add(f); f.Show();
            return f;
        }

        /// <summary>
        /// Every resource of a PE image as "type/name/lang" → data, read from its headers alone.
        /// </summary>
        static Dictionary<string, byte[]> Resources(byte[] b)
        {
            int root = Off(b, Dir(b, 2)), pos = 0;
            var result = new Dictionary<string, byte[]>();
            Action<int, string, int> walk = null;
            walk = (d, key, level) =>
            {
                for (int i = 0; i < BitConverter.ToUInt16(b, d + 12) + BitConverter.ToUInt16(b, d + 14); i++)
                {
                    int e = d + 16 + 8 * i, name = BitConverter.ToInt32(b, e), to = BitConverter.ToInt32(b, e + 4);
                    pos = root + (name & 0x7FFFFFFF);
                    string k = key + (name < 0 ? System.Text.Encoding.Unicode.GetString(b, pos + 2, 2 * BitConverter.ToUInt16(b, pos)) : name.ToString());
                    if (level < 2) walk(root + (to & 0x7FFFFFFF), k + "/", level + 1);
                    else result[k] = b.Skip(Off(b, BitConverter.ToInt32(b, root + to))).Take(BitConverter.ToInt32(b, root + to + 4)).ToArray();
                }
            };
            walk(root, "", 0);
            return result;
        }
        static int Pe(byte[] b) { return BitConverter.ToInt32(b, 60); }
        static int Dir(byte[] b, int i) { return BitConverter.ToInt32(b, Pe(b) + 24 + (BitConverter.ToUInt16(b, Pe(b) + 24) == 0x20B ? 112 : 96) + 8 * i); }
        static int[] Section(byte[] b, int i) { int s = Pe(b) + 24 + BitConverter.ToUInt16(b, Pe(b) + 20) + 40 * i; return new[] { BitConverter.ToInt32(b, s + 8), BitConverter.ToInt32(b, s + 12), BitConverter.ToInt32(b, s + 16), BitConverter.ToInt32(b, s + 20) }; }
        static int Off(byte[] b, int rva)
        {
            for (int i = 0; i < BitConverter.ToUInt16(b, Pe(b) + 6); i++)
            {
                int[] s = Section(b, i);
                if (rva >= s[1] && rva < s[1] + s[2]) return s[3] + rva - s[1];
            }
            throw new InvalidDataException("RVA 0x" + rva.ToString("X") + " is in no section");
        }
        /// <summary>
        /// Sections lie in ascending, contiguous VA order up to SizeOfImage, with their raw data
        /// inside the file.
        /// </summary>
        static void AssertLayout(byte[] b)
        {
            int n = BitConverter.ToUInt16(b, Pe(b) + 6), align = BitConverter.ToInt32(b, Pe(b) + 24 + 32), end = 0;
            for (int i = 0; i < n; i++)
            {
                int[] s = Section(b, i);
                if (i > 0) Assert.Equal(end, s[1]);
                end = (s[1] + Math.Max(s[0], s[2]) + align - 1) / align * align;
                Assert.True(s[3] + s[2] <= b.Length);
            }
            Assert.Equal(end, BitConverter.ToInt32(b, Pe(b) + 24 + 56));
        }

        [Fact]
        public void StartOpensTheMainWindow()
        {
            Form shown = null;
            answers.Enqueue(f => { shown = f; f.Close(); });
            typeof(MainForm).Assembly.EntryPoint.Invoke(null, null);
            Assert.IsType<MainForm>(shown);
        }

        [Fact]
        public void MainWindowOpensTheSkinTakesTheManagersChangesAndSavesThem()
        {
            string saved = Path.Combine(dir, "saved.kxl");
            var main = new MainForm(); known.Add(main); main.Show();
            Click(main, "位图管理");
            Click(main, "开始替换并另存为");
            answers.Enqueue(Cancel);
            Click(main, "打开皮肤");
            answers.Enqueue(Pick(Fixture("skin.kxl")));
            Click(main, "打开皮肤");
            answers.Enqueue(f => { Click(f, "删除位图"); Click(f, "关闭"); });
            answers.Enqueue(Ok); answers.Enqueue(Ok);
            Click(main, "位图管理");
            answers.Enqueue(Pick(saved)); answers.Enqueue(Ok);
            Click(main, "开始替换并另存为");
            Assert.Equal(new[] { "还没有打开皮肤", "还没有打开皮肤", "打开皮肤", "打开皮肤", "", "删除位图", "已删除", "Save As", "保存成功" }, seen);
            Assert.Equal(new[] { "位图 #2 16 × 12 2052", "位图 #7 20 × 10 2052" }, Rows(Manager(File.ReadAllBytes(saved))));
        }

        [Fact]
        public void ManagerListsEveryBitmapAndPreviewsTheFirst()
        {
            var f = Manager(File.ReadAllBytes(Fixture("skin.kxl")));
            Assert.Equal(new[] { "位图 #1 48 × 32 2052", "位图 #2 16 × 12 2052", "位图 #7 20 × 10 2052" }, Rows(f));
            Assert.Equal(0, List(f).SelectedIndex);
            Assert.Equal(new Size(48, 32), f.Controls.OfType<ImageBox>().Single().Img.Size);
            Assert.StartsWith("位图 #1    尺寸 48 × 32    数据 4648 字节", (string)Field(f, "infoText"));
        }

        [Fact]
        public void ClickAndWheelPreviewAnotherBitmap()
        {
            var f = Manager(File.ReadAllBytes(Fixture("skin.kxl")));
            DarkList list = List(f);
            Call(list, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 20, 46 + 10, 0));
            Assert.Equal(new Size(16, 12), f.Controls.OfType<ImageBox>().Single().Img.Size);
            Call(list, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 20, 20, -120));
            Call(list, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 20, 20, -120));
            Assert.Equal(2, list.SelectedIndex);
            Assert.StartsWith("位图 #7    尺寸 20 × 10", (string)Field(f, "infoText"));
            // A press on the dialog itself starts a drag through user32, which must not throw.
            Call(f, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 400, 20, 0));
        }

        [Fact]
        public void ListSelectionRule()
        {
            var list = new DarkList { Height = 200 };
            int raised = 0;
            list.SelectionChanged += delegate { raised++; };
            list.Items.Add(new ListItem()); list.Items.Add(new ListItem());
            list.SelectedIndex = 1; list.SelectedIndex = 1;
            Assert.Equal(1, raised);
            list.Items.Clear(); list.Items.Add(new ListItem());
            Assert.Equal(-1, list.SelectedIndex);
            list.SelectedIndex = 0;
            Assert.Equal(2, raised);
        }

        [Fact]
        public void ExportWritesPngAndBmp()
        {
            var f = Manager(File.ReadAllBytes(Fixture("skin.kxl")));
            List(f).SelectedIndex = 1;
            string png = Path.Combine(dir, "b.png"), bmp = Path.Combine(dir, "b.bmp");
            answers.Enqueue(Cancel);
            Click(f, "导出选中位图");
            answers.Enqueue(Pick(png)); answers.Enqueue(Ok);
            answers.Enqueue(Pick(bmp)); answers.Enqueue(Ok);
            Click(f, "导出选中位图");
            List(f).SelectedIndex = 0;
            Click(f, "导出选中位图");
            Assert.Equal(new[] { "Save As", "Save As", "导出成功", "Save As", "导出成功" }, seen);
            using (Image a = Image.FromFile(png)) using (Image b = Image.FromFile(bmp))
            {
                Assert.Equal(ImageFormat.Png, a.RawFormat); Assert.Equal(ImageFormat.Bmp, b.RawFormat);
                Assert.Equal(new Size(16, 12), a.Size); Assert.Equal(new Size(48, 32), b.Size);
            }
        }

        [Fact]
        public void NotAPeGivesTheEmptySkinMessageAndEveryActionAsksForABitmap()
        {
            var f = Manager(new byte[] { 0x4D, 0x5A, 1, 2, 3 });
            Assert.Equal("这个皮肤里没有找到位图资源。", Field(f, "infoText"));
            Assert.Equal(-1, List(f).SelectedIndex);
            Click(f, "替换为新图片"); Click(f, "导出选中位图"); Click(f, "删除位图");
            Assert.Equal(new[] { "先选一个位图", "先选一个位图", "先选一个位图" }, seen);
        }

        [Fact]
        public void ReplaceWritesTheNewDibAndKeepsEverythingElse()
        {
            byte[] before = File.ReadAllBytes(Fixture("skin64.kxl"));
            var f = Manager(before);
            string jpg = Path.Combine(dir, "n.jpg"), png = Path.Combine(dir, "n.png"), bad = Path.Combine(dir, "bad.png");
            using (var img = new Bitmap(100, 40)) { using (var g = Graphics.FromImage(img)) g.Clear(Color.Orange); img.Save(jpg, ImageFormat.Jpeg); }
            using (var img = new Bitmap(48, 32, PixelFormat.Format32bppArgb)) img.Save(png, ImageFormat.Png);
            File.WriteAllText(bad, "not a picture");
            string note = null;
            List(f).SelectedIndex = 2;
            answers.Enqueue(Pick(jpg)); answers.Enqueue(m => { note = (string)Field(m, "text"); Ok(m); });
            Click(f, "替换为新图片");
            Assert.Contains("新图 100 × 40，原位图 20 × 10", note);
            Assert.DoesNotContain("透明", note);
            Assert.Equal(2, List(f).SelectedIndex);
            byte[] after = f.ChangedBytes;
            AssertLayout(after);
            var was = Resources(before); var now = Resources(after);
            byte[] dib = now["2/4/2052"];
            Assert.Equal(40 + 300 * 40, dib.Length);
            Assert.Equal(new[] { 100, 40 }, new[] { BitConverter.ToInt32(dib, 4), BitConverter.ToInt32(dib, 8) });
            Assert.Equal((byte[])Field(List(f).Items[2].Tag, "data"), dib);
            was.Remove("2/4/2052"); now.Remove("2/4/2052");
            Assert.Equal(was, now);
            Assert.Equal(before.Skip(Off(before, Dir(before, 5))).Take(12), after.Skip(Off(after, Dir(after, 5))).Take(12));

            answers.Enqueue(Pick(png)); answers.Enqueue(m => { note = (string)Field(m, "text"); Ok(m); });
            Click(f, "替换为新图片");
            Assert.Contains("按黑色底压平", note);
            answers.Enqueue(Pick(bad)); answers.Enqueue(Ok);
            Click(f, "替换为新图片");
            Assert.Equal("图片读取失败", seen.Last());
        }

        [Fact]
        public void DeleteRemovesOneLanguageAfterConfirmAndWarnsOnTheLast()
        {
            byte[] before = File.ReadAllBytes(Fixture("skin.kxl"));
            var f = Manager(before);
            answers.Enqueue(Cancel);
            Click(f, "删除位图");
            Assert.Null(f.ChangedBytes);
            answers.Enqueue(Ok); answers.Enqueue(Ok);
            Click(f, "删除位图");
            var was = Resources(before); var now = Resources(f.ChangedBytes);
            Assert.True(was.Remove("2/1/2052"));
            Assert.Equal(was, now);
            AssertLayout(f.ChangedBytes);

            f = Manager(File.ReadAllBytes(Fixture("skin64.kxl")));
            answers.Enqueue(Ok); answers.Enqueue(Ok);
            Click(f, "删除位图");
            Assert.Equal(new[] { "位图 #3 16 × 12 2052", "位图 #4 20 × 10 2052" }, Rows(f));
            answers.Enqueue(Ok); answers.Enqueue(Ok);
            Click(f, "删除位图");
            object kind = null;
            answers.Enqueue(m => { kind = Field(m.AcceptButton, "kind"); Ok(m); }); answers.Enqueue(Ok);
            Click(f, "删除位图");
            Assert.Equal(BtnKind.Danger, kind);
            Assert.Empty(List(f).Items);
            Assert.Equal(new[] { "10/LOGO/2052" }, Resources(f.ChangedBytes).Keys);
        }
    }
}
