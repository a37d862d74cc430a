// Stand-in for Pellavio's silent installer (not the real one): it copies the folder "payload" that
// lies beside it over the install root that /D= names, as NativeUpdateHelper.exe runs it. See README.
using System;
using System.IO;

internal static class PellavioSetup
{
    private static int Main(string[] args)
    {
        // /S /currentuser /PELLAVIOTARGET="<exe>" /D=<root>: /D= comes last, unquoted, and may hold spaces.
        var at = Array.FindIndex(args, arg => arg.StartsWith("/D=", StringComparison.Ordinal));
        if (at < 0)
        {
            return 2;
        }
        var root = string.Join(" ", args, at, args.Length - at).Substring(3);
        var payload = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "payload");
        if (!Directory.Exists(payload) || !Path.IsPathRooted(root))
        {
            return 3;
        }
        Copy(payload, root);
        return 0;
    }

    private static void Copy(string source, string target)
    {
        Directory.CreateDirectory(target);
        foreach (var file in Directory.GetFiles(source))
        {
            File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
        }
        foreach (var directory in Directory.GetDirectories(source))
        {
            Copy(directory, Path.Combine(target, Path.GetFileName(directory)));
        }
    }
}
