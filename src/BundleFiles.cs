/*
 * Opens an asset bundle by path, or hands back the one already open under the same file name, and
 * says which of the two happened so that only the caller that loaded a bundle unloads it.
 */
using System;
using System.IO;
using UnityEngine;

namespace MelvoDex;

internal enum BundleSource
{
    NoFile,
    OpenFailed,
    AlreadyOpen,
    LoadedFromFile
}

internal static class BundleFiles
{
    internal static BundleSource FindOrLoad(string path, out AssetBundle bundle)
    {
        // Unity refuses to open a bundle file twice, so one opened by another caller is reused.
        string fileName = Path.GetFileName(path);
        foreach (var open in AssetBundle.GetAllLoadedAssetBundles())
        {
            if (open && string.Equals(open.name, fileName, StringComparison.OrdinalIgnoreCase))
            {
                bundle = open;
                return BundleSource.AlreadyOpen;
            }
        }

        bundle = null;
        if (!File.Exists(path))
            return BundleSource.NoFile;

        bundle = AssetBundle.LoadFromFile(path);
        return bundle ? BundleSource.LoadedFromFile : BundleSource.OpenFailed;
    }
}
