// Stand-in for SumatraPDF on a test machine. It takes the arguments SolverexAPI.GetPrintJob passes
// (" ", -silent, -print-to, the printer, the file) and, in place of a printer, appends the printer,
// the file and its size to print-log.txt beside itself.
int printTo = Array.IndexOf(args, "-print-to");
if (printTo < 0 || printTo + 2 >= args.Length)
{
    Console.Error.WriteLine("usage: SumatraPDF -silent -print-to <printer> <file>");
    return 1;
}

string printer = args[printTo + 1], file = args[^1];
long size = new FileInfo(file).Length;
File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "print-log.txt"),
    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\t{printer}\t{file}\t{size}{Environment.NewLine}");
return 0;
