/*
 * Builds BootstrapBlazor TreeViewItem lists from a folder tree under mConfig.GetRootPath(). A
 * folder whose name ends in .data is shown as a leaf with an eyedropper icon, and any other folder
 * is shown as an expandable folder. GetDataTreeViewItems yields one level lazily,
 * GetAllDataTreeViewItems recurses to build the whole tree, and GetSearchedTreeViewItems builds
 * only the branches that lead to folders whose names contain the search text. All three read their
 * folders through OrderDirectoryInfos, which applies the user's sort settings.
 */
using BootstrapBlazor.Components;
using PelteTor.Chroma.Models;
using PelteTor.Common;
using PelteTor.DataDef;


namespace Pelbenor.Components.Core {

    public static class DataTreeExtensions
    {
        /// <param name="path">如果为空则返回所有文件夹，也可以指定目录作为根节点路径(相对)，或者全绝对路径。</param>
        /// <param name="fullPath">如果fullPath为true，则返回的节点的value为绝对路径，否则为相对路径,如/data/vials</param>
        public static IEnumerable<TreeViewItem<string>> GetDataTreeViewItems(this string path, bool fullPath, bool showData, string rootPath = "Data")
        {
            // An empty path means the data root. With fullPath false it becomes rootPath alone, so
            // the next step adds the root prefix exactly once; either way "Data" ends as
            // "<root>/Data".
            if (string.IsNullOrEmpty(path))
                path = fullPath ? mConfig.GetRootPath() + "/" + rootPath : rootPath;

            // A relative path such as "Data/vials" is made absolute here, while with fullPath true
            // a non-empty path is used unchanged.
            if (!fullPath)
                path = mConfig.GetRootPath() + "/" + path;

            // Empty search text lists only the direct subfolders, so this yields a single tree
            // level.
            var dirs = OrderDirectoryInfos(path, "");
            foreach (var dir in dirs)
            {
                // Backslashes become forward slashes so that ToRelativePath, which looks for
                // "/rootPath/", also matches Windows paths.
                string dirFullPath = dir.FullName.Replace("\\", "/");
                if (!fullPath)
                    dirFullPath = ToRelativePath(dirFullPath, rootPath);

                // The value can be passed back as path with the same fullPath to load the next
                // level under this node.
                var item = new TreeViewItem<string>(dirFullPath);
                if (showData)
                {
                    // Data folders become leaves: the suffix is cut from the text, e.g. "S1.data"
                    // shows as "S1", and HasChildren is left unset.
                    if (Path.GetExtension(dir.FullName).Equals(".data", StringComparison.OrdinalIgnoreCase))
                    {
                        var filename = Path.GetFileName(dir.FullName);
                        item.Text = filename.Substring(0, filename.Length - ".data".Length);
                        item.Icon = "fa-solid fa-eyedropper";
                    }
                    else
                    {
                        item.Text = Path.GetFileName(dir.FullName);
                        item.Icon = "fa-solid fa-folder";
                        item.ExpandIcon = "fa-solid fa-folder-open";
                        // Inside this branch showData is true, so a folder counts as expandable
                        // when it holds any entry at all.
                        item.HasChildren = (showData) ? Directory.EnumerateFileSystemEntries(dir.FullName).Any()
                            : Directory.EnumerateFileSystemEntries(dir.FullName).Any(i => !IsData(i));//是否有可展开的节点	
                    }
                }
                else
                {
                    item.Text = Path.GetFileName(dir.FullName);
                    item.Icon = "fa-solid fa-folder";
                    item.ExpandIcon = "fa-solid fa-folder-open";

                    // Without showData, only entries (files or folders) whose extension is not
                    // .data count, so a folder holding only data folders shows no expand arrow.
                    bool hassub = Directory.EnumerateFileSystemEntries(dir.FullName).Any(i => !IsData(i));
                    item.HasChildren = hassub;
                }//if (showData)

                yield return item;
            }//foreach (var dir in dirs)
        }//public static IEnumerable<TreeViewItem<string>> GetDataTreeViewItems

        /// <summary>
        /// Builds the full tree eagerly, setting Parent on each child and marking the node whose
        /// value equals activePath as active. Recursion passes item.Value with the same fullPath,
        /// so relative values re-enter through the root prefix above.
        /// </summary>
        public static List<TreeViewItem<string>> GetAllDataTreeViewItems(string path, bool fullPath, bool showData,
            string rootPath = "Data", string activePath = null, TreeViewItem<string>? parent = null)
        {
            if (string.IsNullOrEmpty(path))
                path = fullPath ? mConfig.GetRootPath() + "/" + rootPath : rootPath;

            if (!fullPath)
                path = mConfig.GetRootPath() + "/" + path;

            var listitems = new List<TreeViewItem<string>>();
            var dirs = OrderDirectoryInfos(path, "");
            foreach (var dir in dirs)
            {
                string dirFullPath = dir.FullName.Replace("\\", "/");
                if (!fullPath)
                    dirFullPath = ToRelativePath(dirFullPath, rootPath);

                var item = new TreeViewItem<string>(dirFullPath) { Parent = parent };
                // Trailing slashes are trimmed first, so "Data/vials/" matches the node
                // "Data/vials"; activePath must use the same absolute or relative form as the
                // values.
                if (!string.IsNullOrEmpty(activePath))
                    item.IsActive=(dirFullPath == activePath.TrimEnd('/'));

                if (showData)
                {
                    if (Path.GetExtension(dir.FullName).Equals(".data", StringComparison.OrdinalIgnoreCase))
                    {
                        var filename = Path.GetFileName(dir.FullName);
                        item.Text = filename.Substring(0, filename.Length - ".data".Length);
                        item.Icon = "fa-solid fa-eyedropper";
                    }
                    else
                    {
                        item.Text = Path.GetFileName(dir.FullName);
                        item.Icon = "fa-solid fa-folder";
                        item.ExpandIcon = "fa-solid fa-folder-open";
                        item.HasChildren = (showData) ? Directory.EnumerateFileSystemEntries(dir.FullName).Any()
                            : Directory.EnumerateFileSystemEntries(dir.FullName).Any(i => !IsData(i));//是否有可展开的节点	
                    }
                }
                else
                {
                    item.Text = Path.GetFileName(dir.FullName);
                    item.Icon = "fa-solid fa-folder";
                    item.ExpandIcon = "fa-solid fa-folder-open";

                    bool hassub = Directory.EnumerateFileSystemEntries(dir.FullName).Any(i => !IsData(i));
                    item.HasChildren = hassub;

                }//if (showData)

                listitems.Add(item);
                // Only nodes flagged as having children are descended into, so with showData false
                // a folder holding only .data folders gets no Items.
                if (item.HasChildren)
                {
                    item.Items = GetAllDataTreeViewItems(item.Value, fullPath, showData, rootPath, activePath, item);
                }

            }//foreach (var dir in dirs)

            return listitems;
        }//public static List<TreeViewItem<string>> GetAllDataTreeViewItems

        /// <summary>
        /// 注意，此方法会创建真实的层次，因为很难像上面那样模拟种了。
        /// </summary>
        /// <param name="path">如果为空则返回所有含有.data扩展名的文件夹，也可以指定目录作为根节点路径(相对)，或者全绝对路径。</param>
        public static List<TreeViewItem<string>> GetSearchedTreeViewItems(string path, string searchText, bool showData = true, string rootPath = "Data")
        {
            // Values in this tree are DirectoryInfo.FullName strings, not the slash-normalized or
            // relative values used by the other two methods.
            if (string.IsNullOrEmpty(path))
                path = mConfig.GetRootPath() + "/" + rootPath;

            var rootItems = new List<TreeViewItem<string>>();
            var allItems = new List<TreeViewItem<string>>();
            // After each upward walk this holds the highest non-data folder reached below the
            // root, which becomes a root item.
            TreeViewItem<string>? matchedParent = null;
            var rootdir = new DirectoryInfo(path);

            var dirs = OrderDirectoryInfos(path,searchText);
            foreach (var dir in dirs)
            {
                //遍历直到根节点
                var current = dir;
                TreeViewItem<string> childItem = null;
                var first = true;
                // Walks from the match up to, but not including, the root folder. Example: a match
                // at root/A/B/S1.data visits S1.data, which is skipped as data, then B, then A.
                while (current != null && current.FullName != rootdir.FullName)
                {
                    // Data folders never become nodes on the way up; a matching data folder
                    // appears only through LoadData of its parent folder.
                    if (!IsData(current.FullName))
                    {
                        // allItems holds every node created by this call, so a folder shared by
                        // several matches becomes one node.
                        matchedParent = allItems.Find(i => i.Value == current.FullName);
                        if (matchedParent == null)
                        {
                            matchedParent = new TreeViewItem<string>(current.FullName);
                            matchedParent.Text = current.Name;
                            matchedParent.Icon= "fa-solid fa-folder";
                            matchedParent.ExpandIcon= "fa-solid fa-folder-open";
                            if (childItem is not null)
                            {
                                childItem.Parent = matchedParent;
                                matchedParent.HasChildren = true;
                                matchedParent.IsExpand = true;
                                matchedParent.Items.Add(childItem);
                            }
                            // childItem is null only at the walk's first non-data folder. For a
                            // .data match this is its parent, and the match is loaded with its
                            // siblings; for a plain folder match, its own subfolders are loaded.
                            if (childItem is null)
                            {
                                LoadData(matchedParent, showData, current, allItems);
                            }
                            childItem = matchedParent;
                            allItems.Add(matchedParent);
                        }
                        else
                        {
                            if (childItem is not null)
                            {
                                childItem.Parent = matchedParent;
                                matchedParent.HasChildren = true;
                                matchedParent.IsExpand = true;
                                matchedParent.Items.Add(childItem);
                                // This ancestor already existed, so its own ancestors are already
                                // linked, and clearing childItem stops any further attaching in
                                // this walk.
                                childItem = null;
                            }
                            else if (first)
                            {
                                // A first real folder built earlier, e.g. only as an ancestor,
                                // gets the match and its siblings loaded as well.
                                LoadData(matchedParent, showData, current, allItems);
                            }
                        }
                        first = false;
                    }
                    current = current.Parent;
                }
                if (matchedParent is not null)
                {
                    // In the example, A ends the walk and becomes a root item; Contains keeps it
                    // single when several matches share that top folder.
                    if(!rootItems.Contains(matchedParent))
                        rootItems.Add(matchedParent);
                }
            }//foreach (var dir in dirs)			

            return rootItems;
        }//public static List<TreeViewItem<string>> GetSearchedTreeViewItems

        /// <summary>
        /// Adds every direct subdirectory of directory under parent, skipping any whose FullName is
        /// already a child, and registers each new node in allItems so that a later match reuses it.
        /// It expands parent only if at least one subdirectory exists.
        /// </summary>
        private static void LoadData(TreeViewItem<string> parent, bool showData, DirectoryInfo directory, List<TreeViewItem<string>> allItems)
        {
            // EnumerateDirectories is lazy, so Any and the loop below each read the folder.
            var dirs = directory.EnumerateDirectories();
            parent.IsExpand= dirs.Any();
            foreach (var item in dirs)
            {
                // Keeps a child that the upward walk already attached from being added a second
                // time.
                if (parent.Items.Find(i=>i.Value==item.FullName) is null)
                {
                    var subitem = new TreeViewItem<string>(item.FullName);
                    if (IsData(item.FullName))
                    {
                        // The range drops the ".data" suffix, e.g. "S1.data" gives "S1".
                        subitem.Text = item.Name[..^(".data".Length)];
                        subitem.Icon = "fa-solid fa-eyedropper";
                    }
                    else
                    {
                        subitem.Text = item.Name;
                        subitem.Icon = "fa-solid fa-folder";
                        subitem.ExpandIcon = "fa-solid fa-folder-open";
                        subitem.HasChildren = (showData) ? Directory.EnumerateFileSystemEntries(item.FullName).Any()
                            : Directory.EnumerateFileSystemEntries(item.FullName).Any(i => !IsData(i));//是否有可展开的节点						
                    }
                    parent.Items.Add(subitem);
                    allItems.Add(subitem);
                }//if (parent.Items.Find(i=>i.Value==item.FullName) is null)
            }
        }

        /// <summary>
        /// 将绝对路径转换为相对路径
        /// "E:/work/PelbenorChrom/bin/Data/vials/用户重量-401_custom_id.data" =>"Data/vials/用户重量-401_custom_id.data"
        /// </summary>
        public static string ToRelativePath(this string path, string rootPath = "Data")
        {
            // Trims an absolute path down to the part starting at rootPath.
            // "/x/Data/v/a.data" becomes "Data/v/a.data". The match needs slashes on both sides,
            // so a path ending exactly in "/Data" is returned unchanged.
            int index = path.IndexOf("/" + rootPath + "/") + 1;
            // A missing match gives -1 + 1 = 0, which leaves the path unchanged; the first
            // occurrence wins, so "/a/Data/b/Data/c" becomes "Data/b/Data/c".
            if (index > 0)
                path = path[index..];
            return path;
        }



        /// <summary>
        /// Returns subfolders of path: the direct ones when searchText is empty, otherwise matching
        /// ones at any depth. FileExtension sorts by folder name through PathComparer, CreationTime
        /// sorts by creation time, and SortDesc reverses either. Any other sort type keeps the
        /// enumeration order.
        /// </summary>
        static IEnumerable<DirectoryInfo> OrderDirectoryInfos(string path,string searchText)
        {
            var usrcfg = ProChromCfg.GetInstance().UsrCfg;
            // The pattern "*text*" matches names containing the text anywhere.
            var dirs = string.IsNullOrEmpty(searchText)?new DirectoryInfo(path).EnumerateDirectories():
                new DirectoryInfo(path).EnumerateDirectories("*" + searchText + "*", SearchOption.AllDirectories);
            if (usrcfg.SortDesc)
            {
                if (usrcfg.SortType == DataSortType.FileExtension)
                    dirs = dirs.OrderByDescending(d => d.Name, new PathComparer());
                if (usrcfg.SortType == DataSortType.CreationTime)
                    dirs = dirs.OrderByDescending(d => d.CreationTime);
            }
            else
            {
                if (usrcfg.SortType == DataSortType.FileExtension)
                    dirs = dirs.OrderBy(d => d.Name, new PathComparer());
                if (usrcfg.SortType == DataSortType.CreationTime)
                    dirs = dirs.OrderBy(d => d.CreationTime);
            }
            return dirs;
        }//static IEnumerable<DirectoryInfo> OrderDirectoryInfos
        /// <summary>
        /// Non-null names are compared with String.CompareTo, which follows the current culture's
        /// rules rather than code points.
        /// </summary>
        class PathComparer : IComparer<string>
        {
            public int Compare(string? x, string? y)
            {
                if (x is null)
                {
                    if (y is not null)
                        return y.CompareTo(x);
                    else
                        return 0;
                }
                else
                    return x.CompareTo(y);
            }
        }//class PathComparer : IComparer<string> {


        /// <summary>
        /// Works on a bare name or a full path, and ignores case, so "C:/x/S1.DATA" counts as data.
        /// </summary>
        static bool IsData(string dir)
        {
            return Path.GetExtension(dir).Equals(".data", StringComparison.OrdinalIgnoreCase);
        }

    }//public static class DataTreeExtensions
}
