using System;
using System.Collections;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace xmst
{
    static class Program
    {
        /// <summary>
        /// xmst.exe text IMAGE | table IMAGE | excel IMAGE... | combine OUT.xls IN.xls...
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // AliOcr writes its results here and does not create the folder itself.
            Directory.CreateDirectory(Path.Combine(Application.StartupPath, "ocr"));
            AliOcr ocr = new AliOcr(ConfigurationManager.AppSettings["appcode"]);
            switch (args.Length > 1 ? args[0] : "")
            {
                case "text":
                    SaveTemp(args[1]);
                    ocr.Text();
                    break;
                case "table":
                    SaveTemp(args[1]);
                    ocr.Excel(0);
                    break;
                case "excel":
                    ocr.Excel(new ArrayList(args.Skip(1).ToArray()));
                    break;
                case "combine":
                    AliOcr.ExcelCombine(new ArrayList(args.Skip(2).ToArray()), args[1]);
                    break;
                default:
                    Console.WriteLine("xmst.exe text IMAGE | table IMAGE | excel IMAGE... | combine OUT.xls IN.xls...");
                    break;
            }
        }

        /// <summary>
        /// Saves the picture as the temporary file that Text and Excel(int) read, as Excel(ArrayList) does.
        /// </summary>
        static void SaveTemp(string image)
        {
            System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(image);
            bmp.Save(Path.Combine(Application.StartupPath, "tttt.tts"), System.Drawing.Imaging.ImageFormat.Jpeg);
            bmp.Dispose();
        }
    }
}
