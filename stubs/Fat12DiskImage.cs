// Stand-in for the outside MSX library's disk reader (Garmetix.MsxGraphics.Disks): a small working
// replacement that reads the root directory files of an MSX-DOS FAT12 disk image.
namespace Garmetix.MsxGraphics.Disks;

public static class Fat12DiskImage
{
    /// <summary>
    /// Returns every file of the root directory, named "NAME.EXT" as the directory stores it
    /// (trailing blanks removed), with its contents followed through the FAT cluster chain.
    /// </summary>
    public static Dictionary<string, byte[]> ReadRootFiles(byte[] image)
    {
        if (image.Length < 512) throw new InvalidDataException("The disk image has no boot sector.");
        int bytesPerSector = Word(image, 11), sectorsPerCluster = image[13], reserved = Word(image, 14);
        int fats = image[16], rootEntries = Word(image, 17), sectorsPerFat = Word(image, 22);
        if (bytesPerSector is not (128 or 256 or 512 or 1024) || sectorsPerCluster == 0 || fats == 0 || sectorsPerFat == 0 || rootEntries == 0)
            throw new InvalidDataException("The disk image has no valid FAT12 boot sector.");
        int fat = reserved * bytesPerSector;
        int root = (reserved + fats * sectorsPerFat) * bytesPerSector;
        int data = root + (rootEntries * 32 + bytesPerSector - 1) / bytesPerSector * bytesPerSector;
        int clusterSize = sectorsPerCluster * bytesPerSector;
        if (data > image.Length) throw new InvalidDataException("The disk image is shorter than its directory.");
        var files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        for (int entry = root; entry < data; entry += 32)
        {
            byte first = image[entry];
            if (first == 0) break;
            // Deleted entries, volume labels, folders and long-name parts are not files.
            if (first == 0xe5 || (image[entry + 11] & 0x18) != 0) continue;
            string name = System.Text.Encoding.ASCII.GetString(image, entry, 8).TrimEnd();
            string extension = System.Text.Encoding.ASCII.GetString(image, entry + 8, 3).TrimEnd();
            if (extension.Length > 0) name += "." + extension;
            int length = (int)BitConverter.ToUInt32(image, entry + 28);
            var contents = new byte[length];
            int cluster = Word(image, entry + 26), copied = 0, steps = 0;
            while (copied < length)
            {
                int offset = data + (cluster - 2) * clusterSize;
                if (cluster < 2 || cluster >= 0xff0 || offset + clusterSize > image.Length || ++steps > image.Length / clusterSize)
                    throw new InvalidDataException("Broken cluster chain for " + name);
                int count = Math.Min(clusterSize, length - copied);
                Array.Copy(image, offset, contents, copied, count);
                copied += count;
                cluster = Next(image, fat, cluster);
            }
            files[name] = contents;
        }
        return files;
    }

    private static int Next(byte[] image, int fat, int cluster)
    {
        int at = fat + cluster * 3 / 2;
        int pair = image[at] | image[at + 1] << 8;
        return (cluster & 1) == 0 ? pair & 0xfff : pair >> 4;
    }

    private static int Word(byte[] bytes, int at) => bytes[at] | bytes[at + 1] << 8;
}
