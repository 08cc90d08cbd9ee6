/*
 * Copies a file or folder into a per-day backup folder next to the root path from mConfig, then
 * prunes old day folders. The public Copy builds the target as the root's parent plus "<root
 * name>_Delete/yyyyMMdd". It passes that target to the recursive private Copy, which mirrors the
 * source's location relative to the root. Finally it calls DeleteOldBackups, so at most five day
 * folders remain. Any exception is caught and logged instead of thrown.
 */
using PelteTor.Common;
using PelteTor.Logger;

namespace Pelbenor.Components.Core.Extensions;

public static class Backups
{
    /// <summary>
    /// 日志和备份删除过期的
    /// </summary>
    private static void DeleteOldBackups()
    {
        var bakDelePath = mConfig.GetRootPath();//Server或Admin...
        bakDelePath = Path.GetDirectoryName(bakDelePath) + "/" + Path.GetFileName(bakDelePath) + "_Delete";
        var bakDayDirs = Directory.GetDirectories(bakDelePath);
        // The yyyyMMdd names sort in date order, so after the reverse the newest five sit at
        // indexes 0 to 4; with seven folders, indexes 5 and 6 (the two oldest) are deleted.
        Array.Sort(bakDayDirs);
        Array.Reverse(bakDayDirs);

        //5天
        for (var index = 5; index < bakDayDirs.Length; index++)
        {
            //超过5天的删除
            Directory.Delete(bakDayDirs[index], true);
            Log.Warn("备份次数过多,删除" + Path.GetFileName(bakDayDirs[index]));
        }
    }

    private static void Copy(string path, string bakpath)
    {
        // Both the source and the root are normalized to forward slashes so the root prefix can be
        // matched by Replace.
        path = path.Replace(@"\", "/");
        var root = mConfig.GetRootPath().Replace(@"\", "/");
        if (Directory.Exists(path))
        {
            //创建路径
            var tmppath = path.Replace(root, bakpath);
            if (!Directory.Exists(tmppath))
            {
                Directory.CreateDirectory(tmppath);
            }

            var list = Directory.GetFiles(path);
            foreach (var file in list)
            {
                Copy(file, bakpath);
            }

            var dirs = Directory.GetDirectories(path);
            foreach (var dir in dirs)
            {
                Copy(dir, bakpath);
            }
        }
        else if (File.Exists(path))
        {
            var tmppath = path.Replace(root, bakpath);

            var directoryPath = Path.GetDirectoryName(tmppath);
            if (directoryPath == null)
            {
                Log.Warn("备份的目录为空");
                return;
            }

            if (!Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }

            if (File.Exists(tmppath))
            {
                // An existing copy is kept, and the new one gets a suffix of hour, minute and four
                // fractional-second digits.
                tmppath = $"{tmppath}.bak{DateTime.Now:HHmmffff}";
            }

            File.Copy(path, tmppath, true);
        }
    }

    /// <summary>
    /// 拷贝到指定目录
    /// </summary>
    /// <param name="path"></param>
    public static void Copy(string path)
    {
        try
        {
            var bakpath = mConfig.GetRootPath(); //获取程序执行目录
            bakpath = Path.GetDirectoryName(bakpath) +
                      $"/{Path.GetFileName(bakpath)}_Delete/{DateTime.Now:yyyyMMdd}";
            if (!Directory.Exists(bakpath))
            {
                Directory.CreateDirectory(bakpath);
            }

            Copy(path, bakpath);
            // Pruning runs after the copy, so today's folder counts toward the five kept.
            DeleteOldBackups();
        }
        catch (Exception exception)
        {
            Log.Error(exception);
        }
    }
}
