/*
 * Tests how a started server stores its data-protection keys as key-*.xml files under the data
 * folder's keys directory. A folder is kept across server runs. The tests check four things: a key
 * file holds no plain key XML and is read again after a restart with the same key; a server with a
 * different key replaces a file it cannot read; a file locked by another handle is skipped, not
 * deleted; and friendly names with path parts are refused. HexDecoder is checked on its own.
 */
using System.Security.Cryptography;
using System.Xml.Linq;
using Microsoft.AspNetCore.DataProtection;
using Xunit;

namespace Oblatix.ManicTime.Server.Tests;

public class DataProtectionTests
{
    /// <summary>
    /// Only files with the key- prefix are counted, so the repository's own files are what is
    /// checked.
    /// </summary>
    private static string[] KeyFiles(string dataDir) => Directory.GetFiles(Path.Combine(dataDir, "keys"), "key-*.xml");

    /// <summary>
    /// Protects "hello" on a server over the data folder, then stops it.
    /// </summary>
    private static async Task<string> ProtectOnAServerAsync(string dataDir)
    {
        await using var server = await TestServer.StartAsync(dataDir);
        // The purpose "test" must be the same when unprotecting, or the payload won't decrypt.
        return server.Get<IDataProtectionProvider>().CreateProtector("test").Protect("hello");
    }

    [Fact]
    public async Task KeysAreStoredEncryptedAndReadAfterARestart()
    {
        var dataDir = TestContainer.NewDataDir();
        var protectedText = await ProtectOnAServerAsync(dataDir);

        var file = Assert.Single(KeyFiles(dataDir));
        // No plain <key element appears in the file, so the key is stored encrypted on disk.
        Assert.DoesNotContain("<key", File.ReadAllText(file));

        await using (var server = await TestServer.StartAsync(dataDir))
        {
            // A second server with the same key and IV reads the stored key and decrypts the
            // earlier payload.
            Assert.Equal("hello", server.Get<IDataProtectionProvider>().CreateProtector("test").Unprotect(protectedText));
        }
    }

    [Fact]
    public async Task AnotherKeyDeletesTheUnreadableKeyFile()
    {
        var dataDir = TestContainer.NewDataDir();
        var protectedText = await ProtectOnAServerAsync(dataDir);

        var oldFile = Assert.Single(KeyFiles(dataDir));
        // This 64-character key differs from TestServer.Key, so the existing key file cannot be
        // read.
        await using (var server = await TestServer.StartAsync(dataDir, key: new string('a', 64)))
        {
            var protector = server.Get<IDataProtectionProvider>().CreateProtector("test");
            // The old payload fails because its key is unreadable, yet a newly created key still
            // protects and unprotects.
            Assert.ThrowsAny<CryptographicException>(() => protector.Unprotect(protectedText));
            Assert.Equal("again", protector.Unprotect(protector.Protect("again")));
        }

        // After this server stops, exactly one key file remains and it is not the old one, so the
        // unreadable file was removed.
        Assert.NotEqual(oldFile, Assert.Single(KeyFiles(dataDir)));
    }

    [Fact]
    public async Task AKeyFileInUseIsSkippedAndKept()
    {
        var dataDir = TestContainer.NewDataDir();
        await ProtectOnAServerAsync(dataDir);
        // A container over the same folder reads the keys through FileXmlRepository directly, with
        // no server running.
        using var c = await TestContainer.CreateAsync(dataDir: dataDir);
        var repository = c.Get<FileXmlRepository>();

        // FileShare.None holds an exclusive lock, so the repository cannot open the file inside
        // this block.
        using (File.Open(Assert.Single(KeyFiles(dataDir)), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            // The locked file is skipped, and the read neither fails nor deletes it.
            Assert.Empty(repository.GetAllElements());
        }

        // Once the lock is released, the same file is read again, which shows it was kept.
        Assert.Single(repository.GetAllElements());
    }

    [Fact]
    public async Task StoreElement_AcceptsOnlyPlainFriendlyNames()
    {
        using var c = await TestContainer.CreateAsync();
        var repository = c.Get<FileXmlRepository>();
        // A name with a path part, or an empty name, throws before anything is written, so no keys
        // directory is ever created.
        Assert.Throws<InvalidOperationException>(() => repository.StoreElement(new XElement("key"), "../outside"));
        Assert.Throws<InvalidOperationException>(() => repository.StoreElement(new XElement("key"), ""));
        Assert.False(Directory.Exists(Path.Combine(c.DataDir, "keys")));
    }

    [Fact]
    public void HexDecoder_DecodesHex()
    {
        // A trailing odd digit is dropped, so "ABC" gives the single byte 0xAB. Letters may be
        // either case, and non-hex characters throw.
        Assert.Equal([0xAB], HexDecoder.Decode("ABC"));
        Assert.Equal([0xAB, 0x01], HexDecoder.Decode("ab01"));
        Assert.Throws<ArgumentException>(() => HexDecoder.Decode("zz"));
    }
}
