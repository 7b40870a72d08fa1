using Autofac;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.DataProtection.XmlEncryption;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;
using System.Collections.Concurrent;

internal static class DataProtectionConfiguration
{
    public static void AddDataProtectionKeyStore(this IServiceCollection serviceCollection, IContainer container)
    {
        // On Windows the default key storage stays in place and none of this is registered.
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        serviceCollection.AddDataProtection()
            .AddKeyManagementOptions(it =>
            {
                // We need to ensure that we use something located
                // in our file system but where the content is not
                // encrypted by windows.
                it.XmlEncryptor = new NullXmlEncryptor();
                // The repository comes from the Autofac container, so its settings and logger are
                // those already registered there.
                it.XmlRepository = container.Resolve<FileXmlRepository>();
            });
    }
}
