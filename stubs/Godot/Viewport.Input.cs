// Stand-in for the Godot engine's C# API (GodotSharp): Viewport input dispatch (_Input, GUI, _UnhandledInput), canvas transform and camera.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot
{
    public partial class Viewport
    {
        private bool _inputHandled;
        private Vector2 _mousePos;
        internal Camera2D _camera;
        internal Control _focus;
        private Control _mouseFocus, _hovered;
        private int _mouseFocusMask;

        public bool GuiDisableInput { get; set; }
        public Transform2D CanvasTransform { get; set; } = Transform2D.Identity;
        public void SetInputAsHandled() => _inputHandled = true;
        public bool IsInputHandled() => _inputHandled;
        public Vector2 GetMousePosition() => _mousePos;
        public Rect2 GetVisibleRect() => new(Vector2.Zero, ViewportSize);
        public Camera2D GetCamera2D() => _camera is { } c && IsInstanceValid(c) && c.IsInsideTree() && c.GetViewport() == this ? c : null;
        /// <summary>The current Camera2D's transform, else CanvasTransform.</summary>
        public Transform2D GetCanvasTransform() =>
            GetCamera2D() is { Enabled: true } cam ? cam.CanvasTransform(GetVisibleRect().Size) : CanvasTransform;

        /// <summary>Delivers an event in this viewport: _Input (reverse tree order), the GUI, then shortcut/unhandled input; stops once handled.</summary>
        public void PushInput(InputEvent @event, bool inLocalCoords = false)
        {
            if (@event == null || !IsInsideTree()) return;
            _inputHandled = false;
            // inLocalCoords is ignored and positions are taken as given, whereas Godot passes
            // coordinates through the window-to-viewport transform when it is false.
            if (@event is InputEventMouse m) _mousePos = m.Position;
            var nodes = ViewportNodes();
            for (int i = nodes.Count - 1; i >= 0 && !_inputHandled; i--)
            {
                var n = nodes[i];
                if (IsInstanceValid(n) && n.IsInsideTree() && n.CanProcess()) GD.Guard(() => n._Input(@event));
            }
            if (!_inputHandled && !GuiDisableInput) GuiInputEvent(@event);
            // Only key events reach _ShortcutInput and _UnhandledKeyInput here; Godot also sends
            // joypad button and shortcut events to _ShortcutInput.
            if (@event is InputEventKey)
            {
                for (int i = nodes.Count - 1; i >= 0 && !_inputHandled; i--)
                    if (nodes[i] is var n && IsInstanceValid(n) && n.IsInsideTree() && n.CanProcess()) GD.Guard(() => n._ShortcutInput(@event));
                for (int i = nodes.Count - 1; i >= 0 && !_inputHandled; i--)
                    if (nodes[i] is var n && IsInstanceValid(n) && n.IsInsideTree() && n.CanProcess()) GD.Guard(() => n._UnhandledKeyInput(@event));
            }
            // No physics object picking follows here, unlike Godot when object picking is enabled.
            for (int i = nodes.Count - 1; i >= 0 && !_inputHandled; i--)
            {
                var n = nodes[i];
                if (IsInstanceValid(n) && n.IsInsideTree() && n.CanProcess()) GD.Guard(() => n._UnhandledInput(@event));
            }
        }

        /// <summary>The nodes of this viewport in tree order, not entering sub-viewports.</summary>
        private List<Node> ViewportNodes()
        {
            var l = new List<Node>();
            void Walk(Node n) { l.Add(n); foreach (var c in n.ChildList) if (c is not Viewport) Walk(c); }
            Walk(this);
            return l;
        }

        private static bool IsWheel(MouseButton b) => b >= MouseButton.WheelUp;

        private void GuiInputEvent(InputEvent ev)
        {
            if (ev is InputEventMouseButton mb)
            {
                Control target;
                if (IsWheel(mb.ButtonIndex)) target = FindControlAt(mb.Position);
                else if (mb.Pressed)
                {
                    if (_mouseFocusMask == 0 || !IsInstanceValid(_mouseFocus) || !_mouseFocus.IsInsideTree()) _mouseFocus = FindControlAt(mb.Position);
                    target = _mouseFocus;
                    if (target != null) _mouseFocusMask |= 1 << (int)mb.ButtonIndex;
                    if (target != null && target.FocusMode != Control.FocusModeEnum.None) _focus = target;
                }
                else
                {
                    target = _mouseFocus;
                    _mouseFocusMask &= ~(1 << (int)mb.ButtonIndex);
                    if (_mouseFocusMask == 0) _mouseFocus = null;
                }
                if (target != null && IsInstanceValid(target) && target.IsInsideTree() && target.CanProcess()) CallGui(target, ev);
            }
            else if (ev is InputEventMouseMotion mm)
            {
                var over = FindControlAt(mm.Position);
                if (over != _hovered)
                {
                    var old = _hovered;
                    _hovered = over;
                    if (IsInstanceValid(old)) old.EmitSignal(Control.SignalName.MouseExited);
                    over?.EmitSignal(Control.SignalName.MouseEntered);
                }
                var target = _mouseFocusMask != 0 && IsInstanceValid(_mouseFocus) && _mouseFocus.IsInsideTree() ? _mouseFocus : over;
                if (target != null && target.CanProcess()) CallGui(target, ev);
            }
            else if (ev is InputEventKey && IsInstanceValid(_focus) && _focus.IsInsideTree() && _focus.IsVisibleInTree() && _focus.CanProcess())
                CallGui(_focus, ev);
        }

        /// <summary>gui_input on the control, then up its parents until one stops it (MouseFilter Stop; wheel events pass) or it is accepted.</summary>
        private void CallGui(Control control, InputEvent ev)
        {
            bool mouse = ev is InputEventMouse, wheel = ev is InputEventMouseButton b && IsWheel(b.ButtonIndex), stopped = false;
            for (CanvasItem ci = control; ci != null; ci = ci.GetParent() as CanvasItem)
            {
                if (ci is Control c)
                {
                    if (c.MouseFilter != Control.MouseFilterEnum.Ignore)
                        c.CallGuiInput(mouse ? ev.XformedBy(c.GetGlobalTransformWithCanvas().AffineInverse()) : ev);
                    if (!c.IsInsideTree() || c.TopLevel || _inputHandled) break;
                    if (c.MouseFilter == Control.MouseFilterEnum.Stop && mouse && !wheel) { stopped = true; break; }
                }
                if (ci.TopLevel) break;
            }
            if (stopped) SetInputAsHandled();
        }

        /// <summary>The topmost visible control under a point (viewport coordinates) whose MouseFilter is not Ignore: canvas layers from the highest, later siblings first, children before parents.</summary>
        internal Control FindControlAt(Vector2 p)
        {
            var roots = new List<(CanvasItem item, int layer)>();
            void Collect(Node n, int layer, bool parentIsItem)
            {
                foreach (var c in n.ChildList)
                {
                    if (c is Viewport) continue;
                    if (c is CanvasLayer cl) { if (cl.Visible) Collect(c, cl.Layer, false); }
                    else if (c is CanvasItem ci)
                    {
                        if (!parentIsItem || ci.TopLevel) roots.Add((ci, layer));
                        Collect(c, layer, true);
                    }
                    else Collect(c, layer, false);
                }
            }
            Collect(this, 0, false);
            foreach (var (item, _) in roots.Select((r, i) => (r, i)).OrderByDescending(x => x.r.layer).ThenByDescending(x => x.i).Select(x => x.r))
            {
                if (!item.IsVisibleInTree()) continue;
                var hit = HitTest(item, p);
                if (hit != null) return hit;
            }
            return null;
        }

        private static Control HitTest(CanvasItem ci, Vector2 p)
        {
            if (!ci.Visible) return null;
            var ctl = ci as Control;
            if (ctl != null && ctl.ClipContents && !ctl.HasViewportPoint(p)) return null;
            var kids = ci.ChildList;
            for (int i = kids.Count - 1; i >= 0; i--)
                if (kids[i] is CanvasItem k && !k.TopLevel && HitTest(k, p) is Control hit) return hit;
            return ctl != null && ctl.MouseFilter != Control.MouseFilterEnum.Ignore && ctl.HasViewportPoint(p) ? ctl : null;
        }
    }
}
