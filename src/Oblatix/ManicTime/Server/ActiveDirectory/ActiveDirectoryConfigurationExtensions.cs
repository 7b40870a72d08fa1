/*
 * Registers WindowsActiveDirectoryApi as the single shared IActiveDirectoryApi only on Windows. On
 * other systems nothing is registered and the builder is returned unchanged.
 */
using System.Diagnostics.CodeAnalysis;
using Autofac;

namespace Oblatix.ManicTime.Server.ActiveDirectory;

public static class ActiveDirectoryConfigurationExtensions
{
    public static ContainerBuilder RegisterActiveDirectory(this ContainerBuilder builder)
    {
        if (OperatingSystem.IsWindows())
        {
            builder.RegisterType<WindowsActiveDirectoryApi>()
                .As<IActiveDirectoryApi>()
                .SingleInstance();
        }

        return builder;
    }
}
