/*
 * Keeps data protection key XML elements as AES-encrypted files, one file per element, in a "keys"
 * folder under the app's data directory. StoreElement encrypts an element through
 * XmlEncryptionHelper and writes it under its friendly name. GetAllElements decrypts every
 * top-level .xml file in that folder back into elements. Both depend on the helper's key and IV
 * being set, and reading needs the same pair that wrote the files.
 */
using System.Xml.Linq;
using Oblatix.ManicTime.Server.Authentication.ManicTime;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Microsoft.AspNetCore.DataProtection.Repositories;

internal class FileXmlRepository : IXmlRepository
{
    private readonly IGlobalAppSettingsSnapshot _globalAppSettingsSnapshot;
    private readonly ILogger _logger;

    public FileXmlRepository(IGlobalAppSettingsSnapshot globalAppSettingsSnapshot, ILoggerFactory loggerFactory)
    {
        _globalAppSettingsSnapshot = globalAppSettingsSnapshot;
        _logger = loggerFactory.CreateLogger<ManicTimeAuthenticationModule>();
    }

    public IReadOnlyCollection<XElement> GetAllElements()
    {
        var dir = GetLocation();
        // Returns an empty array when the folder does not exist yet. Files that fail to read yield
        // null from ReadXml and are filtered out here, so the result holds only decrypted
        // elements.
        return dir.Exists
            ? dir
                .EnumerateFileSystemInfos("*.xml", SearchOption.TopDirectoryOnly)
                .Select(ReadXml)
                .Where(it => it != null)
                .Cast<XElement>()
                .ToArray()
            : Array.Empty<XElement>();
    }

    public void StoreElement(XElement element, string friendlyName)
    {
        if (element == null)
        {
            throw new ArgumentNullException(nameof(element));
        }

        // Only ASCII letters, digits, '-' and '_' are allowed. A name like "key-1a_2" passes,
        // while "../x" or "a.b" is rejected, so the file always lands directly in the keys folder.
        if (string.IsNullOrEmpty(friendlyName) || !friendlyName.All(it => it is >= '0' and <= '9' || it is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or '-' or '_'))
        {
            throw new InvalidOperationException("Invalid friend name: " + friendlyName + " ");
        }

        var dir = GetLocation();
        // Create does nothing when the folder already exists. A file with the same friendly name
        // is overwritten.
        dir.Create();

        var fullName = Path.Combine(dir.FullName, friendlyName + ".xml");
        File.WriteAllBytes(fullName, XmlEncryptionHelper.Encrypt(element));
        _logger.LogInformation("Store element [{friendlyName}] at location '{fullName}'", friendlyName, fullName);
    }

    /// <summary>
    /// A file that cannot be decrypted is logged and deleted, then skipped; with a changed key or
    /// IV every stored key file is removed this way. A file that cannot be read now (an I/O or
    /// access error) is logged and skipped, and kept for the next read.
    /// </summary>
    private XElement? ReadXml(string fullName)
    {
        XElement? result;
        try
        {
            result = XmlEncryptionHelper.Decrypt(File.ReadAllBytes(fullName));
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error when reading file '{data}'", fullName);
            if (e is not IOException and not UnauthorizedAccessException)
            {
                File.Delete(fullName);
            }

            result = null;
        }

        return result;
    }

    private DirectoryInfo GetLocation()
        => new(Path.Combine(_globalAppSettingsSnapshot.DataDir(), "keys"));

    private XElement? ReadXml(FileSystemInfo file)
        => ReadXml(file.FullName);
}
