using System.Collections.ObjectModel;
using System.ComponentModel;
using ALVOTOR.Params;

namespace ALVOTOR.Tools
{
    /// <summary>
    /// One node of the parameter tree shown by Tree, DeviceSynchro and SelectParam. CreateTree
    /// returns a root (Id -1, never shown) whose Items are the top-level nodes.
    /// </summary>
    public class TreeParamNode : INotifyPropertyChanged
    {
        public ObservableCollection<TreeParamNode> Items { get; } = new ObservableCollection<TreeParamNode>();
        public short Id { get; private set; }
        public string Name { get; private set; }
        public TreeParamNode Parent { get; private set; }
        /// <summary>
        /// A group node (the definition gives it children).
        /// </summary>
        public bool IsRoot { get; private set; }

        private bool isExpanded;
        private bool isSelected;

        private TreeParamNode(short id, string name, bool isRoot, TreeParamNode parent)
        {
            Id = id;
            Name = name;
            IsRoot = isRoot;
            Parent = parent;
        }

        /// <summary>
        /// Expanding a node also expands its parents, so a node opened from code is visible.
        /// </summary>
        public bool IsExpanded
        {
            get { return isExpanded; }
            set
            {
                if (isExpanded != value)
                {
                    isExpanded = value;
                    NotifyPropertyChanged("IsExpanded");
                }
                if (value && Parent != null)
                    Parent.IsExpanded = true;
            }
        }

        /// <summary>
        /// Selecting a node expands its parents, so the selection is visible.
        /// </summary>
        public bool IsSelected
        {
            get { return isSelected; }
            set
            {
                if (isSelected != value)
                {
                    isSelected = value;
                    NotifyPropertyChanged("IsSelected");
                }
                if (value && Parent != null)
                    Parent.IsExpanded = true;
            }
        }

        /// <summary>
        /// Builds the tree of def's parameters up to access level "level". SELECT keeps only value
        /// parameters (IsShow) and their groups. SETS_DIF keeps the parameters whose sets differ,
        /// DEFAULT_DIF those that differ from the default. A group is kept only when something
        /// below it is kept.
        /// </summary>
        public static TreeParamNode CreateTree(DeviceDef def, ushort level, SHOW_TREE show, SHOW_TREE_FILTER filter)
        {
            TreeParamNode root = new TreeParamNode(-1, "", true, null);
            AddItems(root, 0, def.Params, level, show, filter);
            return root;
        }

        private static void AddItems(TreeParamNode parent, short id, ParamsColection par, ushort level, SHOW_TREE show, SHOW_TREE_FILTER filter)
        {
            for (; id >= 0 && par.IsParam(id); id = par.GetNext(id))
            {
                if (par.GetAccess(id) > level)
                    continue;
                short child = par.GetChild(id);
                TreeParamNode node = new TreeParamNode(id, par.GetName(id), child >= 0, parent);
                if (child >= 0)
                {
                    AddItems(node, child, par, level, show, filter);
                    if (node.Items.Count == 0)
                        continue;
                }
                else
                {
                    if (show == SHOW_TREE.SELECT && !par.IsShow(id))
                        continue;
                    if (filter == SHOW_TREE_FILTER.SETS_DIF && !par.isSetDifferent(id))
                        continue;
                    if (filter == SHOW_TREE_FILTER.DEFAULT_DIF && !par.isDefaultDifferent(id))
                        continue;
                }
                parent.Items.Add(node);
            }
        }

        /// <summary>
        /// The next node in depth-first order. With descend, children are entered whether or not
        /// the node is expanded; otherwise only when it is. With wrap, the node after the last one
        /// is the first top-level node; without, it is null.
        /// </summary>
        public TreeParamNode Next(bool descend, bool wrap)
        {
            if (Items.Count > 0 && (descend || IsExpanded))
                return Items[0];
            TreeParamNode node = this;
            while (node.Parent != null)
            {
                int index = node.Parent.Items.IndexOf(node);
                if (index + 1 < node.Parent.Items.Count)
                    return node.Parent.Items[index + 1];
                node = node.Parent;
            }
            if (wrap && node.Items.Count > 0)
                return node.Items[0];
            return null;
        }

        public override string ToString()
        {
            return Name;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public void NotifyPropertyChanged(string propName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }
    }
}
