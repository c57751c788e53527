// Stand-in for the maker's AlbeLix helper library (not served by any registry): one object kept
// as a JSON entry in a password-protected zip file, on SharpZipLib.
using System.IO;
using System.Text.Json;
using ICSharpCode.SharpZipLib.Zip;

namespace AlbeLix.Helpers
{
    public static class ZippedJsonSerializationHelper
    {
        public static void SerializeToFileInZip<T>(T data, string entryName, string filePath, string password)
        {
            using var file = File.Create(filePath);
            using var zip = new ZipOutputStream(file) { Password = password };
            zip.PutNextEntry(new ZipEntry(entryName) { AESKeySize = 256 });
            JsonSerializer.Serialize(zip, data);
            zip.CloseEntry();
        }

        public static T DeserializeFromFileInZip<T>(string entryName, string filePath, string password)
        {
            using var zip = new ZipFile(filePath) { Password = password };
            ZipEntry entry = zip.GetEntry(entryName) ?? throw new FileNotFoundException(entryName, filePath);
            using Stream stream = zip.GetInputStream(entry);
            return JsonSerializer.Deserialize<T>(stream);
        }
    }
}
