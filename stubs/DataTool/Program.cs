// Stand-in for the game package's data tool ("Extraer datos.exe"), which cannot be had: a replacement
// written from InstallerCore.RunExtractor and the checks around its calls. It does the real work on the
// ISO 9660 image it is given: identify checks the primary volume descriptor, extract copies every file of
// the image's directory tree and writes toc.bin and extract-info.json, verify checks the files against it.
// Standard output carries one JSON object a line: progress, or an error before a non-zero exit code.
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace RatchetClankInstaller.Stubs;

internal static class DataTool
{
    private const int SectorSize = 2048;
    private static readonly JavaScriptSerializer Json = new();

    private static int Main(string[] args)
    {
        try
        {
            string? iso = Arg(args, "--iso"), output = Arg(args, "--out");
            switch (args.FirstOrDefault())
            {
                case "identify" when iso is not null:
                    using (var image = File.OpenRead(iso)) RootDirectory(image);
                    Progress("identify", 1, 1);
                    break;
                case "extract" when iso is not null && output is not null:
                    Extract(iso, output);
                    break;
                case "verify" when output is not null:
                    Verify(output);
                    break;
                default:
                    throw new ArgumentException("Uso: identify --iso ISO | extract --iso ISO --out DIR | verify --out DIR [--json]");
            }
            return 0;
        }
        catch (Exception ex)
        {
            Console.WriteLine(Json.Serialize(new { type = "error", message = ex.Message }));
            return 1;
        }
    }

    private static string? Arg(string[] args, string flag)
    {
        int i = Array.IndexOf(args, flag);
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }

    private static void Progress(string stage, long done, long total) =>
        Console.WriteLine(Json.Serialize(new { type = "progress", stage, done, total }));

    private static byte[] Read(Stream image, long sector, int length)
    {
        var buffer = new byte[length];
        image.Position = sector * SectorSize;
        for (int read = 0, n; read < length; read += n)
            if ((n = image.Read(buffer, read, length - read)) == 0) throw new InvalidDataException("La imagen ISO está truncada.");
        return buffer;
    }

    /// <summary>Checks the primary volume descriptor at sector 16 and returns the root directory's extent.</summary>
    private static (uint Sector, uint Size) RootDirectory(Stream image)
    {
        if (image.Length < 17 * SectorSize) throw new InvalidDataException("El archivo no es una imagen ISO 9660.");
        byte[] descriptor = Read(image, 16, SectorSize);
        if (descriptor[0] != 1 || Encoding.ASCII.GetString(descriptor, 1, 5) != "CD001") throw new InvalidDataException("El archivo no es una imagen ISO 9660.");
        return (BitConverter.ToUInt32(descriptor, 156 + 2), BitConverter.ToUInt32(descriptor, 156 + 10));
    }

    private static void Walk(Stream image, uint sector, uint size, string prefix, List<(string Path, uint Sector, uint Size)> files)
    {
        byte[] records = Read(image, sector, (int)size);
        for (int i = 0; i < records.Length;)
        {
            int length = records[i];
            // Records never cross a sector; a zero length pads the rest of the sector.
            if (length == 0) { i = (i / SectorSize + 1) * SectorSize; continue; }
            uint extent = BitConverter.ToUInt32(records, i + 2), dataLength = BitConverter.ToUInt32(records, i + 10);
            bool directory = (records[i + 25] & 2) != 0;
            int nameLength = records[i + 32];
            string name = Encoding.ASCII.GetString(records, i + 33, nameLength);
            i += length;
            // The entries 0 and 1 stand for the directory itself and its parent.
            if (nameLength == 1 && name[0] <= '\u0001') continue;
            string path = prefix + name.Split(';')[0].TrimEnd('.');
            if (directory) Walk(image, extent, dataLength, path + "/", files);
            else files.Add((path, extent, dataLength));
        }
    }

    private static void Extract(string iso, string output)
    {
        var files = new List<(string Path, uint Sector, uint Size)>();
        using (var image = File.OpenRead(iso))
        {
            var root = RootDirectory(image);
            Walk(image, root.Sector, root.Size, "", files);
            Directory.CreateDirectory(output);
            for (int i = 0; i < files.Count; i++)
            {
                string target = Path.Combine(output, files[i].Path);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.WriteAllBytes(target, Read(image, files[i].Sector, (int)files[i].Size));
                Progress("copy", i + 1, files.Count * 2);
            }
        }
        using (var toc = new BinaryWriter(File.Create(Path.Combine(output, "toc.bin")), Encoding.UTF8))
        {
            toc.Write(files.Count);
            foreach (var file in files) { toc.Write(file.Path); toc.Write(file.Sector); toc.Write(file.Size); }
        }
        var info = new ExtractInfo();
        for (int i = 0; i < files.Count; i++)
        {
            info.Files.Add(new FileEntry { Path = files[i].Path, Size = files[i].Size, Sha256 = Hash(Path.Combine(output, files[i].Path)) });
            Progress("prepare", files.Count + i + 1, files.Count * 2);
        }
        File.WriteAllText(Path.Combine(output, "extract-info.json"), Json.Serialize(info));
    }

    private static void Verify(string output)
    {
        var info = Json.Deserialize<ExtractInfo>(File.ReadAllText(Path.Combine(output, "extract-info.json")));
        for (int i = 0; i < info.Files.Count; i++)
        {
            FileEntry file = info.Files[i];
            string path = Path.Combine(output, file.Path);
            if (!File.Exists(path)) throw new FileNotFoundException($"Falta {file.Path}.");
            if (new FileInfo(path).Length != file.Size || Hash(path) != file.Sha256) throw new InvalidDataException($"{file.Path} no coincide con la imagen.");
            Progress("verify", i + 1, info.Files.Count);
        }
    }

    private static string Hash(string path)
    {
        using var sha = SHA256.Create();
        using var stream = File.OpenRead(path);
        return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
    }

    private sealed class FileEntry { public string Path { get; set; } = ""; public long Size { get; set; } public string Sha256 { get; set; } = ""; }
    private sealed class ExtractInfo { public List<FileEntry> Files { get; set; } = []; }
}
