/*
 * Builds a checkable TreeView of filter categories, keeps the checked states of sibling and
 * ancestor nodes consistent while the user clicks, and turns the checked nodes into a dictionary
 * from category name to accepted values. Recreate fills the tree with the fixed Type and Any Tags
 * nodes first, then one node per tag definition, grouped under one node per distinct Parent name.
 * Each node's Tag carries its meaning: a string key for the fixed categories, the TagType for tag
 * nodes, the value for leaves, and null for undefined leaves and group nodes. BuildFilter reads
 * those Tags back, so construction and filter building must agree on them.
 */
using MediaTagger.Dom;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime;
using System.Windows.Forms;

namespace MediaTagger.Ui;

/// <summary>
/// Owns the tag-filter tree: its construction, node checking behaviour and
/// the filter dictionary built from the checked nodes.
/// </summary>
internal class FilterController {

    /// <summary>
    /// Label of the first child under every tag node; that child's Tag is null, so when it is
    /// checked it puts a null value into the filter.
    /// </summary>
    public const string UndefinedText = "<undefined>";
    /// <summary>
    /// Tags of the two fixed parent nodes; AddToFilter compares each node's Tag against these to
    /// pick the filter key.
    /// </summary>
    public const string MediaTypeKey = "MediaType";
    public const string AnyTagsKey = "AnyTags";

    private readonly TreeView _tree;
    private readonly Settings _settings;
    private readonly Services.TaggingService _taggingService;

    public FilterController(TreeView tree, Settings settings, Services.TaggingService taggingService) {
        _tree = tree;
        _settings = settings;
        _taggingService = taggingService;

        // The handler stays attached for the controller's lifetime; Tree_BeforeCheck detaches it
        // only while it changes other nodes.
        _tree.BeforeCheck += Tree_BeforeCheck;
    }

    #region Tree construction

    /// <summary>
    /// Recreates the filter tree from the current settings. The old nodes are removed first.
    /// </summary>
    public void Recreate() {
        // Layout is suspended so the many Add and Expand calls don't relayout the tree one by one;
        // the finally resumes it even if building throws.
        _tree.SuspendLayout();

        try {
            _tree.Nodes.Clear();

            AddFilterParentNode("Type", MediaTypeKey, new[] {
                ("Image", MediaType.Image.ToString()),
                ("Video", MediaType.Video.ToString())
            });

            AddFilterParentNode("Any Tags", AnyTagsKey, new[] {
                ("false", "false"),
                ("true", "true")
            });

            // Maps a Parent name to its group node, so tags sharing a Parent land under one node
            // created on first sight, in AllTags order. Group nodes get no Tag, which BuildFilter
            // relies on to tell them from tag nodes.
            var parents = new Dictionary<string, TreeNode>();

            foreach (TagDef tag in _settings.AllTags) {
                TreeNode parent = null;
                if (!string.IsNullOrEmpty(tag.Parent) && !parents.TryGetValue(tag.Parent, out parent)) {
                    parent = new TreeNode(tag.Parent);
                    parents[tag.Parent] = parent;

                    _tree.Nodes.Add(parent);
                    parent.Expand();
                }

                // The TagType stored here is what Tree_BeforeCheck reads from a leaf's parent to
                // choose Bool or Text/Combo behaviour.
                var node = new TreeNode(tag.Name) { Tag = tag.Type };
                (parent == null ? _tree.Nodes : parent.Nodes).Add(node);

                AddFilterChildNodes(node, tag);

                node.Expand();
            }
        } finally {
            _tree.ResumeLayout();
        }
    }

    /// <summary>
    /// Both callers keep the defaults, so all children start checked, and AddToFilter leaves out a
    /// fixed category whose children are all checked; a fresh tree therefore does not restrict by
    /// type or by tag presence.
    /// </summary>
    private void AddFilterParentNode(string label, string tag, (string text, string value)[] children, bool firstChecked = true, bool secondChecked = true) {
        var parent = new TreeNode(label) { Tag = tag, Checked = true };
        _tree.Nodes.Add(parent);

        var first = true;
        foreach (var (text, value) in children) {
            parent.Nodes.Add(new TreeNode(text) { Tag = value, Checked = first ? firstChecked : secondChecked });
            first = false;
        }

        parent.Expand();
    }

    private void AddFilterChildNodes(TreeNode typeNode, TagDef tag) {
        // Undefined is always the first child and starts checked; Tree_BeforeCheck finds it at
        // index 0. The value children below are added unchecked.
        typeNode.Nodes.Add(new TreeNode(UndefinedText) {
            Tag = null,
            Checked = true
        });

        switch (tag.Type) {
            // Stars leaves carry the ints 1 to 5, which AddToFilter turns into "1" to "5".
            case TagType.Stars:
                for (var i = 1; i <= 5; i++)
                    typeNode.Nodes.Add(new TreeNode($"{i} Star") { Tag = i });
                break;
            case TagType.Bool:
                typeNode.Nodes.Add(new TreeNode(bool.FalseString) { Tag = false });
                typeNode.Nodes.Add(new TreeNode(bool.TrueString) { Tag = true });
                break;
            default:
                // Text, Combo and any other type list the values the tagging service offers for
                // this tag name.
                foreach (var s in _taggingService.GetComboItems(tag.Name)) {
                    typeNode.Nodes.Add(new TreeNode(s) { Tag = s });
                }
                break;
        }
    }
    #endregion Tree construction

    #region Node check logic

    /// <summary>
    /// BeforeCheck fires before the change, so e.Node.Checked still holds the old state: false
    /// means the node is about to be checked.
    /// </summary>
    private void Tree_BeforeCheck(object sender, TreeViewCancelEventArgs e) {
        if (e.Node == null) return;

        var parent = e.Node.Parent;

        // Detached while siblings and ancestors are set below, so those programmatic changes don't
        // re-enter this handler; the finally re-attaches it.
        _tree.BeforeCheck -= Tree_BeforeCheck;

        try {

            // Bool tags act as a single choice: checking one value unchecks every other child,
            // undefined included.
            if (parent?.Tag is TagType type && type == TagType.Bool && !e.Node.Checked) {
                foreach (TreeNode n in parent.Nodes) {
                    if (n != e.Node) n.Checked = false;
                }
            }

            // For Text and Combo, checking a value clears undefined when it was the only other
            // checked child, and unchecking the last checked value checks the first child,
            // undefined, so the tag is not left with nothing checked.
            if (parent?.Tag is TagType textType && textType == TagType.Text || parent?.Tag is TagType comboType && comboType == TagType.Combo) {
                var otherChecked = new List<TreeNode>();
                foreach (TreeNode n in parent.Nodes) {
                    if (n != e.Node && n.Checked) otherChecked.Add(n);
                }

                if (!e.Node.Checked) {
                    if (otherChecked.Count == 1 && otherChecked[0].Text == UndefinedText && otherChecked[0].Checked) {
                        otherChecked[0].Checked = false;
                    }
                } else if (!otherChecked.Any()) {
                    var undefined = parent.Nodes.Count > 0 ? parent.Nodes[0] : null;
                    if (undefined != null) {
                        undefined.Checked = true;
                    }
                }
            }

            // Ancestors follow the node: checking a leaf checks each ancestor up to the root,
            // while unchecking stops at the first ancestor that still has another checked child,
            // so a group stays checked while any of its tags is.
            var newCheckedState = !e.Node.Checked;

            while (parent != null) {
                if (!newCheckedState && GotCheckedChildNodes(parent, e.Node)) {
                    break;
                }

                parent.Checked = newCheckedState;

                parent = parent.Parent;
            }

        } finally {
            _tree.BeforeCheck += Tree_BeforeCheck;
        }
    }

    /// <summary>
    /// True if any child other than except is checked; except is the node being unchecked, whose
    /// Checked is still true during BeforeCheck.
    /// </summary>
    private static bool GotCheckedChildNodes(TreeNode parent, TreeNode except) {
        foreach (TreeNode node in parent.Nodes) {
            if (node == except) continue;
            if (node.Checked) return true;
        }

        return false;
    }
    #endregion Node check logic

    #region BuildFilter

    /// <summary>
    /// Builds the filter dictionary (category -> values or [<undefined>]) from the checked nodes.
    /// Returns null when nothing is checked.
    /// </summary>
    public Dictionary<string, List<string>> BuildFilter() {
        var ret = new Dictionary<string, List<string>>();

        // Only top-level nodes are walked, and an unchecked one excludes its whole subtree from
        // the filter.
        foreach (TreeNode node in _tree.Nodes) {
            if (!node.Checked) continue;

            // Group nodes carry no tag; their child tag nodes are added individually.
            if (node.Tag == null) {
                foreach (TreeNode child in node.Nodes) {
                    if (child.Checked) {
                        AddToFilter(child, ret);
                    }
                }
            } else {
                AddToFilter(node, ret);
            }
        }

        // An empty dictionary becomes null, for example when Type and Any Tags have all children
        // checked and no tag node is checked.
        if (ret.Count <= 0) return null;

        return ret;
    }

    /// <summary>
    /// Adds one category built from the node's checked children. Example: Type with Image checked
    /// and Video unchecked gives ["Image"] under MediaType; a Stars tag named Rating with undefined
    /// and 3 Star checked gives [null, "3"] under Rating.
    /// </summary>
    private static void AddToFilter(TreeNode node, Dictionary<string, List<string>> ret) {
        var values = new List<string>();
        var all = true;

        foreach (TreeNode childNode in node.Nodes) {
            if (childNode.Checked) {
                values.Add(childNode.Tag?.ToString());
            } else {
                all = false;
            }
        }

        // A category with no checked children adds nothing rather than an empty list.
        if (values.Count == 0) return;

        var tag = node.Tag?.ToString();
        // The fixed categories are skipped when all children are checked, since that accepts every
        // value; tag categories are always added, keyed by the node's text.
        if (tag == MediaTypeKey) {
            if (!all) {
                ret[MediaTypeKey] = values;
            }
        } else if (tag == AnyTagsKey) {
            if (!all) {
                ret[AnyTagsKey] = values;
            }
        } else {
            ret[node.Text] = values;
        }
    }

    #endregion BuildFilter
}
