/*
 * Exercises several CommUtility helpers: LogUtil forwarding to a caller's ILog, UIDelegateUtil
 * setting WinForms controls from a thread that does not own them, GZipUtil output read back by the
 * framework's GZipStream, and ImageUtil's resized images and saved files. The control test runs a
 * real form on its own STA thread and reads the controls only after that thread has ended.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using CommUtility.Utils.AppUtils;
using CommUtility.Utils.FileUtils;
using CommUtility.Utils.LogUtils;
using Xunit;

namespace Tests
{
    public class CommTests
    {
        /// <summary>
        /// Records each call as level, type name and message (or the exception's message), so the
        /// test can compare the whole sequence in order.
        /// </summary>
        private class ListLog : ILog
        {
            public List<string> Lines = new List<string>();
            public void Error(Type t, Exception ex) { Lines.Add("Error " + t.Name + " " + ex.Message); }
            public void Error(Type t, string msg) { Lines.Add("Error " + t.Name + " " + msg); }
            public void Debug(Type t, Exception ex) { Lines.Add("Debug " + t.Name + " " + ex.Message); }
            public void Debug(Type t, string msg) { Lines.Add("Debug " + t.Name + " " + msg); }
            public void Warn(Type t, Exception ex) { Lines.Add("Warn " + t.Name + " " + ex.Message); }
            public void Warn(Type t, string msg) { Lines.Add("Warn " + t.Name + " " + msg); }
            public void Fatal(Type t, Exception ex) { Lines.Add("Fatal " + t.Name + " " + ex.Message); }
            public void Fatal(Type t, string msg) { Lines.Add("Fatal " + t.Name + " " + msg); }
            public void Info(Type t, Exception ex) { Lines.Add("Info " + t.Name + " " + ex.Message); }
            public void Info(Type t, string msg) { Lines.Add("Info " + t.Name + " " + msg); }
        }

        [Fact]
        public void LoggingReachesTheCallersLogAtEachLevel()
        {
            // Before a logger is set, calls do nothing.
            LogUtil.Error(typeof(CommTests), "lost");
            ListLog log = new ListLog();
            LogUtil.Log = log;
            // The assertion reads the lines of the first logger, so setting Log a second time must
            // not displace it; the earlier 'lost' call must also leave no line.
            LogUtil.Log = new ListLog();
            Exception ex = new Exception("boom");
            LogUtil.Error(typeof(CommTests), ex);
            LogUtil.Error(typeof(CommTests), "e");
            LogUtil.Debug(typeof(CommTests), ex);
            LogUtil.Debug(typeof(CommTests), "d");
            LogUtil.Warn(typeof(CommTests), ex);
            LogUtil.Warn(typeof(CommTests), "w");
            LogUtil.Fatal(typeof(CommTests), ex);
            LogUtil.Fatal(typeof(CommTests), "f");
            LogUtil.Info(typeof(CommTests), ex);
            LogUtil.Info(typeof(CommTests), "i");
            Assert.Equal(new[] { "Error CommTests boom", "Error CommTests e", "Debug CommTests boom", "Debug CommTests d",
                "Warn CommTests boom", "Warn CommTests w", "Fatal CommTests boom", "Fatal CommTests f",
                "Info CommTests boom", "Info CommTests i" }, log.Lines);
        }

        [Fact]
        public void ControlsUpdateFromAWorkerThread()
        {
            Form form = null;
            ProgressBar progress = new ProgressBar();
            Label label = new Label();
            LinkLabel link = new LinkLabel();
            Button button = new Button();
            TextBox enabled = new TextBox();
            TextBox value = new TextBox();
            TextBox log = new TextBox();
            GroupBox group = new GroupBox();
            Exception failure = null;
            // WinForms needs an STA thread with a message loop; Application.Run gives it one and
            // returns once the form is closed.
            Thread ui = new Thread(() =>
            {
                form = new Form();
                log.Multiline = true;
                log.Text = "a\r\nb\r\n";
                form.Controls.AddRange(new Control[] { progress, label, link, button, enabled, value, log, group });
                // Shown fires once the form and its controls have handles, so the worker's Invoke
                // calls have a window to post to.
                form.Shown += (s, e) => new Thread(() =>
                {
                    try
                    {
                        UIDelegateUtil util = new UIDelegateUtil();
                        util.SetProgress(form, progress, 3, 8);
                        util.SetLabel(form, label, "label");
                        util.SetLinkLabel(form, link, "link");
                        util.SetButtonEnable(form, button, false);
                        util.SetTextBoxEnable(form, enabled, false);
                        util.SetTextBoxValue(form, value, "value");
                        // Past maxLines the first line is dropped.
                        util.AppendTextBoxValue(form, log, "c\r\n", 2);
                        util.SetGroupBoxEnable(form, group, false);
                    }
                    catch (Exception ex)
                    {
                        // An exception on the worker thread would not fail the test by itself, so
                        // it is kept and checked after the join.
                        failure = ex;
                    }
                    // Closing through Invoke ends Application.Run, which lets the UI thread finish
                    // and the join return.
                    form.Invoke(new Action(form.Close));
                }).Start();
                Application.Run(form);
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Assert.True(ui.Join(60000));
            Assert.Null(failure);
            // 3 of 8 is 37.5 percent, and the bar holds 37.
            Assert.Equal(37, progress.Value);
            Assert.Equal("label", label.Text);
            Assert.Equal("link", link.Text);
            Assert.False(button.Enabled);
            Assert.False(enabled.Enabled);
            Assert.Equal("value", value.Text);
            // The box started with two lines, a and b; adding c makes three, over maxLines of 2,
            // so a is removed.
            Assert.Equal("b\r\nc\r\n", log.Text);
            Assert.False(group.Enabled);
        }

        [Fact]
        public void GzipDecompressesBackToTheInput()
        {
            // A thousand repeated characters compress well, so the packed form must be shorter
            // than the input.
            byte[] raw = Encoding.UTF8.GetBytes(new string('x', 1000) + "tail");
            byte[] packed = GZipUtil.Compress(raw);
            Assert.True(packed.Length < raw.Length);
            MemoryStream output = new MemoryStream();
            using (GZipStream unzip = new GZipStream(new MemoryStream(packed), CompressionMode.Decompress))
            {
                unzip.CopyTo(output);
            }
            Assert.Equal(raw, output.ToArray());
        }

        [Fact]
        public void ThumbnailsHaveTheAskedSizeAndSaveAsJpg()
        {
            // A fresh folder per run keeps files left by earlier runs from satisfying the reads
            // below.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            string source = Path.Combine(dir, "source.png");
            using (Bitmap bmp = new Bitmap(80, 60))
            {
                bmp.Save(source, ImageFormat.Png);
            }
            ImageUtil util = new ImageUtil(source);
            // A fixed size is taken as given rather than kept to the 4:3 source: 80 by 60 becomes
            // 40 by 20.
            Assert.Equal(new Size(40, 20), util.GetReducedImage(40, 20).Size);
            // A ratio scales both sides: 80 by 60 times 0.25 is 20 by 15.
            Assert.Equal(new Size(20, 15), util.GetReducedImage(0.25).Size);
            util.SaveReducedImage(16, 12, Path.Combine(dir, "fixed.png"));
            util.SaveReducedImage(0.5, Path.Combine(dir, "half.bmp"));
            // The files come out with .jpg in place of the extension asked for: fixed.png became
            // fixed.jpg and half.bmp became half.jpg.
            using (Image img = Image.FromFile(Path.Combine(dir, "fixed.jpg")))
            {
                Assert.Equal(new Size(16, 12), img.Size);
                Assert.Equal(ImageFormat.Jpeg, img.RawFormat);
            }
            using (Image img = Image.FromFile(Path.Combine(dir, "half.jpg")))
            {
                // 0.5 of 80 by 60 is 40 by 30.
                Assert.Equal(new Size(40, 30), img.Size);
            }
            // A path with no dot cannot be given the .jpg extension.
            Assert.Throws<ArgumentOutOfRangeException>(() => util.SaveReducedImage(16, 12, Path.Combine(dir, "nodot")));
        }
    }
}
