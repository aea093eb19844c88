// A small program for the update server's folder: writes its arguments to args.txt beside it.
using System.IO;

public static class App
{
    public static void Main(string[] strArgs)
    {
        string strFolder = Path.GetDirectoryName(typeof(App).Assembly.Location.Replace('\\', '/'));
        File.WriteAllText(Path.Combine(strFolder, "args.txt"), string.Join(" ", strArgs));
    }
}
