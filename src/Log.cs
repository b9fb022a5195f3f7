/*
 * Writes timestamped messages to the console and appends them to the file named by logfile. The
 * file is restarted once it grows past the size limit. Every file operation swallows its own
 * errors, so logging never throws from disk problems.
 */
using System;
using System.IO;

public static class Log
{
    private const long MAX_FILE_SIZE = 50 * 1024 * 1024; // 50 MB maximum log size

    public static string logfile;

    public static void Show(string msg)
    {
        DateTime now = DateTime.Now;

        string d = now.Day.ToString().PadLeft(2, '0');
        string m = now.Month.ToString().PadLeft(2, '0');
        string y = now.Year.ToString().PadLeft(4, '0');
        string hr = now.Hour.ToString().PadLeft(2, '0');
        string mi = now.Minute.ToString().PadLeft(2, '0');
        string se = now.Second.ToString().PadLeft(2, '0');
        string ms = now.Millisecond.ToString().PadLeft(3, '0');

        string log = string.Format("{0}.{1}.{2} {3}:{4}:{5}.{6}", d,m,y, hr,mi,se,ms) + ": " + msg;
        Console.WriteLine(log);

        // When logfile is null, GetDirectoryName returns null and FileInfo throws, which is
        // caught. The append is also skipped, so the message reaches only the console.
        var path = Path.GetDirectoryName(logfile);
        // A bare file name has no directory part to create; the message is written either way.
        if (!string.IsNullOrEmpty(path) && !Directory.Exists(path))
        {
            try
            {
                Directory.CreateDirectory(path);
            }
            catch { }
        }
        {
            try
            {
                var fi = new FileInfo(logfile);
                // The size is checked before appending, so the file can exceed the limit by one
                // message. It is then deleted and restarted with a marker line.
                if (fi.Length > MAX_FILE_SIZE)
                {
                    File.Delete(logfile);
                    File.AppendAllText(logfile, "Log truncated\r\n");
                }
            }
            catch {}
            try
            {
                if (!string.IsNullOrEmpty(logfile))
                {
                    File.AppendAllText(logfile, log + "\r\n");
                }
            }
            catch {}
        }
    }
}
