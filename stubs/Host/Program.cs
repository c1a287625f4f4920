// Stand-in host program: plays Excel's or Word's part for the add-ins, and no more.
//   Host.exe excel [book.xlsx]   opens the workbook (or a new one) and loads the Excel add-in
//   Host.exe word  [doc.docx]    opens the document (or a new one) and loads the Word add-in
using System;
using System.Windows.Forms;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        string mode = args.Length > 0 ? args[0].ToLowerInvariant() : "";
        string path = args.Length > 1 ? System.IO.Path.GetFullPath(args[1]) : null;
        Application.EnableVisualStyles();
        if (mode == "excel") Application.Run(new ExcelHostForm(path));
        else if (mode == "word") Application.Run(new WordHostForm(path));
        else { Console.Error.WriteLine("usage: Host.exe excel|word [file]"); return 2; }
        return 0;
    }
}
