using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Raster2KOTiles;
using Xunit;

// GDAL, the temp mask file and the WinForms message queue are shared: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Raster2KOTiles.Tests
{
    /// <summary>
    /// The test rasters (one RGB, one grey, overlapping, EPSG:32650), vectors and output files.
    /// </summary>
    static class TestData
    {
        public static string File(string name)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", name);
        }

        public static List<string> Rasters()
        {
            return new List<string> { File("rgbimage.tif"), File("greyimage.tif") };
        }

        public static string NewOutput()
        {
            string dir = Path.Combine(Path.GetTempPath(), "kotiles-tests");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, Guid.NewGuid().ToString("N") + ".kotiles");
        }

        /// <summary>Rows of a query on an output file, each as its column values.</summary>
        public static List<object[]> Query(string file, string sql)
        {
            var rows = new List<object[]>();
            using (var connection = new SQLiteConnection("Data Source=" + file))
            {
                connection.Open();
                using (var reader = new SQLiteCommand(sql, connection).ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row);
                    }
                }
            }
            return rows;
        }

        public static Dictionary<string, string> Metadata(string file)
        {
            var values = new Dictionary<string, string>();
            foreach (var row in Query(file, "select name, value from metadata")) values[(string)row[0]] = (string)row[1];
            return values;
        }

        /// <summary>"level/column/row" of every tile with data, sorted.</summary>
        public static List<string> TileKeys(string file)
        {
            var keys = new List<string>();
            foreach (var row in Query(file, "select zoom_level, tile_column, tile_row from tiles where tile_data is not null"))
                keys.Add(row[0] + "/" + row[1] + "/" + row[2]);
            keys.Sort();
            return keys;
        }

        /// <summary>Pumps this thread's messages until the condition holds or the time is up.</summary>
        public static bool Until(Func<bool> condition, int seconds = 60)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end) return false;
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return true;
        }

        /// <summary>
        /// Answers the next modal window this thread shows (a message box or a dialog) with the
        /// action, from a timer that ticks inside its modal loop.
        /// </summary>
        public static void Answer(Action<Form> action, Type type = null)
        {
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                foreach (Form form in Application.OpenForms)
                {
                    if (!form.Modal || (type != null && !type.IsInstanceOfType(form))) continue;
                    timer.Stop();
                    timer.Dispose();
                    action(form);
                    return;
                }
            };
            timer.Start();
        }

        /// <summary>Answers the next message box with the result and hands back its text.</summary>
        public static Func<string> AnswerMessage(DialogResult result = DialogResult.OK)
        {
            string text = null;
            Answer(form =>
            {
                text = (string)form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                form.DialogResult = result;
            });
            return () => text;
        }

        /// <summary>
        /// Answers the next file dialog with these file names. The dialog opens in an empty folder:
        /// in one with images, Mono's thumbnail thread can deadlock with the dialog closing.
        /// </summary>
        public static void AnswerFileDialog(FileDialog dialog, params string[] names)
        {
            dialog.InitialDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "kotiles-dialog")).FullName;
            Answer(form =>
            {
                var field = typeof(FileDialog).GetField("fileNameComboBox", BindingFlags.NonPublic | BindingFlags.Instance);
                ((ComboBox)field.GetValue(dialog)).Text = names.Length == 1 ? names[0] : "\"" + string.Join("\" \"", names) + "\"";
                ((Button)typeof(FileDialog).GetField("openSaveButton", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dialog)).PerformClick();
            });
        }
    }

    /// <summary>
    /// A form hosting UCMultCut as the example host does, shown on this thread.
    /// </summary>
    sealed class Host : IDisposable
    {
        public readonly Form Form = new Form();
        public readonly UCMultCut Control = new UCMultCut { Dock = DockStyle.Fill };

        public Host()
        {
            Form.ClientSize = new System.Drawing.Size(800, 460);
            Form.Controls.Add(Control);
            Form.FormClosing += Control.OnFormClosing;
            Form.Show();
            Application.DoEvents();
        }

        public T Get<T>(string field)
        {
            return (T)typeof(UCMultCut).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Control);
        }

        public string Text(string field)
        {
            return Get<Control>(field).Text;
        }

        public void Set(string field, string text)
        {
            Get<Control>(field).Text = text;
        }

        public List<string> Items(string listBox)
        {
            var items = new List<string>();
            foreach (var item in Get<ListBox>(listBox).Items) items.Add(item.ToString());
            return items;
        }

        /// <summary>Clicks a button through its Click event, as the designer wired it.</summary>
        public void Click(string button)
        {
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Get<Button>(button), new object[] { EventArgs.Empty });
        }

        public void Dispose()
        {
            Form.Dispose();
        }
    }
}
