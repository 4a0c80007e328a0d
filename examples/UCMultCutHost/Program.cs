/*
 * Shows one window filled by a UCMultCut control and runs its message loop on the STA thread.
 */
using System;
using System.Windows.Forms;
using Raster2KOTiles;

namespace UCMultCutHost
{
    /// <summary>
    /// 示例宿主：一个窗体承载 UCMultCut
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Form form = new Form { Text = "栅格切片", ClientSize = new System.Drawing.Size(800, 460) };
            UCMultCut ucMultCut = new UCMultCut { Dock = DockStyle.Fill };
            form.Controls.Add(ucMultCut);
            // Hooked up before Application.Run so the control's handler runs when the window
            // starts closing.
            form.FormClosing += ucMultCut.OnFormClosing;
            Application.Run(form);
        }
    }
}
