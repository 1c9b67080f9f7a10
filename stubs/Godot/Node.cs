// Stand-in for the Godot engine's C# API (GodotSharp): Node (tree, names, paths, life cycle, process modes).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Godot
{
    public partial class Node : GodotObject
    {
        public new class MethodName : GodotObject.MethodName
        {
            public static readonly StringName AddChild = "add_child", RemoveChild = "remove_child", QueueFree = "queue_free", _Ready = "_ready",
                _Process = "_process", _PhysicsProcess = "_physics_process", _Input = "_input", _UnhandledInput = "_unhandled_input",
                _ExitTree = "_exit_tree", _EnterTree = "_enter_tree";
        }
        public new class SignalName : GodotObject.SignalName
        {
            public static readonly StringName Ready = "ready", Renamed = "renamed", TreeEntered = "tree_entered", TreeExiting = "tree_exiting",
                TreeExited = "tree_exited", ChildEnteredTree = "child_entered_tree", ChildExitingTree = "child_exiting_tree";
        }
        public new class PropertyName : GodotObject.PropertyName { public static readonly StringName Name = "name", ProcessMode = "process_mode"; }

        public enum ProcessModeEnum { Inherit, Pausable, WhenPaused, Always, Disabled }
        public enum InternalMode { Disabled, Front, Back }

        public const int NotificationEnterTree = 10, NotificationExitTree = 11, NotificationMovedInParent = 12, NotificationReady = 13,
            NotificationPaused = 14, NotificationUnpaused = 15, NotificationPhysicsProcess = 16, NotificationProcess = 17,
            NotificationParented = 18, NotificationUnparented = 19, NotificationChildOrderChanged = 24,
            NotificationWMMouseEnter = 1002, NotificationWMMouseExit = 1003, NotificationWMWindowFocusIn = 1004,
            NotificationWMWindowFocusOut = 1005, NotificationWMCloseRequest = 1006, NotificationWMSizeChanged = 1008;

        private static uint _nameCounter = 1;
        internal static int LiveNodes;

        private StringName _name = new StringName();
        private Node _parent;
        private readonly List<Node> _children = new();
        internal SceneTree _tree;
        private bool _readyDone, _queued;

        public Node() { LiveNodes++; }

        public StringName Name
        {
            get => _name;
            set
            {
                _name = new StringName(Regex.Replace((string)value ?? "", "[.:@/\"%]", "_"));
                _parent?.ValidateChildName(this);
            }
        }

        public ProcessModeEnum ProcessMode { get; set; } = ProcessModeEnum.Inherit;
        public string SceneFilePath { get; set; } = "";

        public event Action TreeExiting { add => Connect(SignalName.TreeExiting, Callable.From(value)); remove => Disconnect(SignalName.TreeExiting, Callable.From(value)); }

        public virtual void _Ready() { }
        public virtual void _EnterTree() { }
        public virtual void _ExitTree() { }
        public virtual void _Process(double delta) { }
        public virtual void _PhysicsProcess(double delta) { }
        public virtual void _Input(InputEvent @event) { }
        public virtual void _UnhandledInput(InputEvent @event) { }
        public virtual void _UnhandledKeyInput(InputEvent @event) { }
        public virtual void _ShortcutInput(InputEvent @event) { }

        // --- tree structure ---
        public bool IsInsideTree() => _tree != null;
        public SceneTree GetTree()
        {
            if (_tree == null) GD.PushError("Parameter \"data.tree\" is null.");
            return _tree;
        }
        public Node GetParent() => _parent;
        /// <summary>
        /// This as-cast gives null when the parent has another type, unlike Godot's
        /// GetParent&lt;T&gt;, which casts and throws InvalidCastException; Godot gives null only
        /// from GetParentOrNull&lt;T&gt;.
        /// </summary>
        public T GetParent<T>() where T : class => _parent as T;
        public int GetChildCount(bool includeInternal = false) => _children.Count;
        public Godot.Collections.Array<Node> GetChildren(bool includeInternal = false) => new Godot.Collections.Array<Node>(_children);
        internal List<Node> ChildList => _children;
        /// <summary>
        /// A negative index counts from the end, as in Godot, but an index still out of range
        /// throws ArgumentOutOfRangeException from the list, where Godot prints an error and
        /// returns null.
        /// </summary>
        public Node GetChild(int idx, bool includeInternal = false) => _children[idx < 0 ? idx + _children.Count : idx];
        /// <summary>
        /// Gives null on a type mismatch, whereas Godot's GetChild&lt;T&gt; casts and throws;
        /// Godot's null-returning form is GetChildOrNull&lt;T&gt;.
        /// </summary>
        public T GetChild<T>(int idx, bool includeInternal = false) where T : class => GetChild(idx) as T;

        public Viewport GetViewport()
        {
            for (Node n = this; n != null; n = n._parent) if (n is Viewport v) return v;
            return null;
        }
        public Window GetWindow()
        {
            for (Node n = this; n != null; n = n._parent) if (n is Window w) return w;
            return null;
        }

        public void AddChild(Node node, bool forceReadableName = false, InternalMode @internal = InternalMode.Disabled)
        {
            if (node == null || !IsInstanceValid(node)) { GD.PushError("Parameter \"p_child\" is null."); return; }
            if (node._parent != null)
            {
                GD.PushError($"Can't add child '{node.Name}' to '{Name}', already has a parent '{node._parent.Name}'.");
                return;
            }
            if (node == this) { GD.PushError($"Can't add child '{node.Name}' to itself."); return; }
            node._parent = this;
            _children.Add(node);
            ValidateChildName(node);
            node.Notification(NotificationParented);
            if (_tree != null) node.EnterTree(_tree);
        }

        public void RemoveChild(Node node)
        {
            if (node == null || node._parent != this) { GD.PushError($"Cannot remove child node '{node?.Name}' as it is not a child of this node."); return; }
            if (node._tree != null) node.ExitTree();
            _children.Remove(node);
            node._parent = null;
            node.Notification(NotificationUnparented);
            if (node._tree == null && _tree != null) node.AfterExitTree();
        }

        private void ValidateChildName(Node child)
        {
            string n = child._name;
            bool clash = n.Length == 0 || _children.Any(c => c != child && c._name == child._name);
            if (!clash) return;
            string baseName = n.Length == 0 ? child.GetClass() : n;
            do child._name = new StringName($"@{baseName}@{++_nameCounter}");
            while (_children.Any(c => c != child && c._name == child._name));
        }

        // Enter tree top-down, then _Ready bottom-up (children first), once per node.
        private void EnterTree(SceneTree tree)
        {
            PropagateEnter(tree);
            PropagateReady();
        }
        private void PropagateEnter(SceneTree tree)
        {
            _tree = tree;
            GD.Guard(_EnterTree);
            Notification(NotificationEnterTree);
            EmitSignal(SignalName.TreeEntered);
            // A parent never emits child_entered_tree or child_exiting_tree in this stub, though
            // Godot emits them as each child enters or leaves the tree.
            foreach (var c in _children.ToArray()) if (c._parent == this && c._tree == null) c.PropagateEnter(tree);
        }
        private void PropagateReady()
        {
            foreach (var c in _children.ToArray()) if (c._parent == this && c._tree != null) c.PropagateReady();
            if (_readyDone || _tree == null) return;
            _readyDone = true;
            Notification(NotificationReady);
            GD.Guard(_Ready);
            EmitSignal(SignalName.Ready);
        }

        // Exit tree children first (last child first): _ExitTree, tree_exiting; then tree_exited after removal.
        private void ExitTree()
        {
            for (int i = _children.Count - 1; i >= 0; i--) if (i < _children.Count && _children[i]._tree != null) _children[i].ExitTree();
            GD.Guard(_ExitTree);
            EmitSignal(SignalName.TreeExiting);
            Notification(NotificationExitTree);
            _tree = null;
        }
        private void AfterExitTree()
        {
            foreach (var c in _children.ToArray()) c.AfterExitTree();
            EmitSignal(SignalName.TreeExited);
        }

        /// <summary>Called by SceneTree on its root window.</summary>
        internal void EnterAsRoot(SceneTree tree) => EnterTree(tree);
        internal void ExitAsRoot() { if (_tree != null) { ExitTree(); AfterExitTree(); } }

        public void QueueFree()
        {
            if (Freed || _queued) return;
            _queued = true;
            SceneTree.QueueDelete(this);
        }
        public override bool IsQueuedForDeletion() => _queued;

        internal override void OnFree()
        {
            _parent?.RemoveChild(this);
            foreach (var c in _children.ToArray()) { c._parent = null; c.Free(); }
            _children.Clear();
            LiveNodes--;
        }

        // --- paths ---
        public NodePath GetPath()
        {
            // Outside a tree this returns an empty path without a message; Godot returns the same
            // but also prints an error.
            if (_tree == null) return new NodePath("");
            var parts = new List<string>();
            for (Node n = this; n != null; n = n._parent) parts.Add(n._name);
            parts.Reverse();
            return new NodePath("/" + string.Join("/", parts));
        }

        public Node GetNodeOrNull(NodePath path)
        {
            string p = path ?? "";
            if (p.Length == 0) return null;
            Node cur = this;
            if (p.StartsWith("/"))
            {
                if (_tree == null) return null;
                cur = null;
                foreach (var part in p.Split('/', StringSplitOptions.RemoveEmptyEntries))
                {
                    if (cur == null) { if (part != _tree.Root._name) return null; cur = _tree.Root; continue; }
                    cur = Step(cur, part);
                    if (cur == null) return null;
                }
                return cur;
            }
            foreach (var part in p.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                cur = Step(cur, part);
                if (cur == null) return null;
            }
            return cur;
        }
        private static Node Step(Node cur, string part)
        {
            if (part == ".") return cur;
            if (part == "..") return cur._parent;
            // The whole part is compared with child names, which never contain % or : after the
            // Name setter's replacement. So a %UniqueName part or a :property subname finds
            // nothing, whereas Godot resolves unique names through the owner and ignores subnames
            // when getting a node.
            return cur._children.FirstOrDefault(c => (string)c._name == part);
        }
        public T GetNodeOrNull<T>(NodePath path) where T : class => GetNodeOrNull(path) as T;
        public Node GetNode(NodePath path)
        {
            var n = GetNodeOrNull(path);
            if (n == null) GD.PushError($"Node not found: \"{path}\" (relative to \"{(_tree != null ? GetPath() : _name)}\").");
            return n;
        }
        public T GetNode<T>(NodePath path) where T : class => (T)(object)GetNode(path);
        public bool HasNode(NodePath path) => GetNodeOrNull(path) != null;

        /// <summary>
        /// owned is ignored here and in FindChildren, so a node with no owner, such as one added
        /// from code, can match. Godot's default owned=true skips such nodes.
        /// </summary>
        public Node FindChild(string pattern, bool recursive = true, bool owned = true)
        {
            var rx = new Regex("^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$");
            foreach (var c in _children) if (rx.IsMatch(c._name)) return c;
            if (recursive) foreach (var c in _children) { var f = c.FindChild(pattern, true, owned); if (f != null) return f; }
            return null;
        }
        public Godot.Collections.Array<Node> FindChildren(string pattern, string type = "", bool recursive = true, bool owned = true)
        {
            var rx = new Regex("^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$");
            var res = new Godot.Collections.Array<Node>();
            foreach (var n in Descendants(recursive)) if (rx.IsMatch(n._name) && (type == "" || n.IsClass(type))) res.Add(n);
            return res;
        }
        private IEnumerable<Node> Descendants(bool recursive)
        {
            foreach (var c in _children.ToArray())
            {
                yield return c;
                if (recursive) foreach (var d in c.Descendants(true)) yield return d;
            }
        }

        /// <summary>This node and its descendants in tree order (pre-order).</summary>
        internal void CollectTree(List<Node> into)
        {
            into.Add(this);
            for (int i = 0; i < _children.Count; i++) _children[i].CollectTree(into);
        }

        /// <summary>Whether the node runs now, given SceneTree.Paused and its (inherited) ProcessMode; the root is Pausable.</summary>
        public bool CanProcess()
        {
            if (_tree == null) return false;
            var mode = ProcessMode;
            for (Node n = this; mode == ProcessModeEnum.Inherit; ) { n = n._parent; mode = n == null ? ProcessModeEnum.Pausable : n.ProcessMode; }
            return mode switch
            {
                ProcessModeEnum.Disabled => false,
                ProcessModeEnum.Always => true,
                ProcessModeEnum.WhenPaused => _tree.Paused,
                _ => !_tree.Paused,
            };
        }

        public override string ToString() => _name.IsEmpty ? base.ToString() : $"{_name}:{base.ToString()}";
    }
}
