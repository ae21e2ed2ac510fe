/*
 * Reports the installed package's version, built once per process from its version name and
 * version code: name 1.2 with code 5 gives Version 1.2.5.
 */
using Android.Content.PM;
using SytaRia.Abstractions;
using System;

namespace SytaRia
{
    /// <summary>
    /// Implementation for AppVersion for Cross Platform
    /// </summary>
    public class AppVersionImplementation : IAppVersion
    {
        static PackageInfo packageInfo = Android.App.Application.Context.PackageManager.GetPackageInfo(Android.App.Application.Context.PackageName, 0);
        static readonly Version m_Version = new Version($"{packageInfo.VersionName}.{packageInfo.LongVersionCode}");
        public Version Version => m_Version;
    }
}
