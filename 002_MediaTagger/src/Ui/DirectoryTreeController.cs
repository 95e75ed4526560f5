/*
 * Shows the subfolders of the path in the combo box as a lazily loaded tree, and stores that path
 * and its history in the settings. A node that has subfolders gets a placeholder child so its
 * expander shows; expanding it replaces the placeholder with the real children. BindSettings must
 * run before LoadInitialTree, because the tree is filled from the combo text. When a stored
 * subfolder is to be restored, FillTree sets _restorePath for its own duration. Expansions raised
 * from within it then follow that path level by level, while later manual expansions see null.
 */
namespace MediaTagger.Ui
{
    class DirectoryTreeController
    {
        /// <summary>
        /// Windows folder names cannot contain &lt; or &gt;, so no real folder can be mistaken for
        /// this placeholder.
        /// </summary>
        const string DummyNodeText = "<dummy>";

        readonly TreeView _tree;
        readonly ComboBox _pathCombo;
        readonly Dom.Settings _settings;
        /// <summary>
        /// Relative path to reselect, split into folder names; non-null only while FillTree runs.
        /// </summary>
        string[] _restorePath;

        public DirectoryTreeController(TreeView tree, ComboBox pathCombo, Dom.Settings settings)
        {
            _tree = tree;
            _pathCombo = pathCombo;
            _settings = settings;

            _tree.BeforeExpand += Tree_BeforeExpand;
        }

        /// <summary>
        /// Pulls the settings into the UI controls.  Call once the settings have been
        /// loaded; in particular the combo's own TextChanged handler is silenced while
        /// it is populated so that it does not wipe out the stored last directory.
        /// </summary>
        public void BindSettings()
        {
            _pathCombo.TextChanged -= PathCombo_TextChanged;
            _pathCombo.DataSource = _settings.LastPaths;
            _pathCombo.Text = _settings.LastPath;
            _pathCombo.TextChanged += PathCombo_TextChanged;

            try
            {
                // "C:\Photos" has the root "C:\", which is passed on as "C:".
                Logic.PerformanceInfos.SetHddDevice(new DirectoryInfo(_settings.LastPath).Root.FullName.TrimEnd('\\'));
            }
            catch (Exception ex) when (ex is ArgumentException or IOException or NotSupportedException)
            {
                AppLog.Warn("Stored path '" + _settings.LastPath + "' is not usable", ex);
            }
        }

        public void LoadInitialTree()
        {
            FillTree(_pathCombo.Text, _settings.LastDirectory);
        }

        void PathCombo_TextChanged(object sender, EventArgs e)
        {
            var path = _pathCombo.Text;
            try
            {
                var di = new DirectoryInfo(path);
                if (!di.Exists)
                {
                    return;
                }
                Logic.PerformanceInfos.SetHddDevice(di.Root.FullName.TrimEnd('\\'));

                _settings.LastPath = path;
                // The previously selected subfolder belonged to the old root, so it is forgotten.
                _settings.LastDirectory = null;
                // The path is added to the history and saved only when the tree could be built.
                // The history check is case-insensitive, so "D:\pics" and "D:\Pics" count as one
                // entry.
                if (FillTree(path))
                {
                    if (!_settings.LastPaths.Any(x => x.Equals(path, StringComparison.OrdinalIgnoreCase)))
                    {
                        _settings.LastPaths.Add(path);
                    }
                    _settings.SaveSettingsToFile();
                }
            }
            catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
            {
                // Expected while the user is still typing a path.  Quiet:
                // this fires on every keystroke and would flood the log.
            }
        }

        /// <summary>
        /// (Re)builds the directory tree from <paramref name="path"/>.  Returns false when
        /// the path is not a usable directory - the caller must not store an unusable path
        /// as the new default directory.
        /// </summary>
        bool FillTree(string path, string lastDirectory = null)
        {
            try
            {
                // Cleared first, so an unusable path leaves an empty tree rather than the old one.
                _tree.Nodes.Clear();
                var di = new DirectoryInfo(path);
                if (!di.Exists)
                {
                    return false;
                }

                // lastDirectory is relative to path. For "Photos\2020\Summer" the parts are
                // ["Photos","2020","Summer"]: the top-level "Photos" (Level 0) is expanded because
                // 0 ≠ 2. Its expansion then continues the match in FillChildNodes, down to
                // "Summer" at Level 2, which gets selected.
                _restorePath = lastDirectory?.Split('\\');

                foreach (var d in di.EnumerateDirectories())
                {
                    var subNode = new TreeNode(d.Name) { Tag = d };
                    _tree.Nodes.Add(subNode);

                    if (HasSubDirectories(d))
                    {
                        subNode.Nodes.Add(new TreeNode(DummyNodeText));
                    }

                    if (_restorePath != null && _restorePath[0].Equals(d.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        if (subNode.Level == _restorePath.Length - 1)
                        {
                            _tree.SelectedNode = subNode;
                        }
                        else
                        {
                            subNode.Expand();
                        }
                    }
                }
                return true;
            }
            catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
            {
                AppLog.Warn("Folder tree for '" + path + "' could not be filled", ex);
                return false;
            }
            finally
            {
                // Cleared even after a failure, so a later manual expansion never jumps along an
                // old restore path.
                _restorePath = null;
            }
        }

        /// <summary>
        /// Any() stops at the first entry instead of listing the whole folder. An unreadable folder
        /// is reported as empty and gets no expander.
        /// </summary>
        static bool HasSubDirectories(DirectoryInfo di)
        {
            try
            {
                return di.EnumerateDirectories().Any();
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            {
                return false;
            }
        }

        void Tree_BeforeExpand(object sender, TreeViewCancelEventArgs e)
        {
            if (e.Node is null)
            {
                return;
            }
            try
            {
                // Only a node whose single child is the placeholder is loaded, so an expanded node
                // is not read again.
                if (e.Node.Nodes.Count == 1 && e.Node.Nodes[0].Text == DummyNodeText)
                {
                    e.Node.Nodes.Clear();
                    FillChildNodes(e.Node);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A protected or removed folder must not throw out of the tree's event handler.
                AppLog.Warn("Sub folders of '" + e.Node.Text + "' could not be read", ex);
            }
        }

        /// <summary>
        /// Collects the node texts from the root down to node and checks that they form a prefix of
        /// restorePath, ignoring case. A node deeper than the restore path never matches.
        /// </summary>
        static bool IsOnRestorePath(TreeNode node, string[] restorePath)
        {
            var parts = new List<string>();
            for (var cur = node; cur is not null; cur = cur.Parent)
            {
                parts.Insert(0, cur.Text);
            }
            if (parts.Count > restorePath.Length)
            {
                return false;
            }
            for (var i = 0; i < parts.Count; i++)
            {
                if (!parts[i].Equals(restorePath[i], StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }
            return true;
        }

        void FillChildNodes(TreeNode node)
        {
            if (node.Tag is not DirectoryInfo di || !di.Exists)
            {
                return;
            }

            // Only expand nodes that lie on the path to restore - the rest stays collapsed.
            var restorePath = _restorePath;
            // A node that lies off the restore path drops it, so none of its children are
            // auto-expanded or selected.
            if (restorePath is not null && !IsOnRestorePath(node, restorePath))
            {
                restorePath = null;
            }

            foreach (var d in di.EnumerateDirectories())
            {
                var subNode = new TreeNode(d.Name) { Tag = d };
                node.Nodes.Add(subNode);

                if (HasSubDirectories(d))
                {
                    subNode.Nodes.Add(new TreeNode(DummyNodeText));
                }

                // The length check guards the index: a child whose Level is beyond the last part
                // cannot match.
                if (restorePath is not null && restorePath.Length > subNode.Level
                    && restorePath[subNode.Level].Equals(d.Name, StringComparison.OrdinalIgnoreCase))
                {
                    if (subNode.Level == restorePath.Length - 1)
                    {
                        _tree.SelectedNode = subNode;
                    }
                    else
                    {
                        subNode.Expand();
                    }
                }
            }
        }
    }
}
