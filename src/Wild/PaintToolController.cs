/*
 * Drives a painting tool head: while the trigger is down or held, every interactable, unlocked
 * paintable in the cursor's focus is painted with the current color and material, and on release
 * the recorded before and after content of that stroke becomes one registered action. Collision
 * events keep a set of paintables the cursor touches, and the eyedrop trackpad action is switched
 * on and off as that set fills and empties. The eyedrop copies a touched paintable's material or
 * color back into the tool. Color and material changes go through setters that mirror them into
 * the serializer, and are pushed to the room's material pack. Attach creates the focus set and the
 * eyedrop action, so it must run before input or eyedropping, and Detach undoes its registrations.
 */
using System.Collections.Generic;
using Port;
using Wild.Location;
using Wild.VRUI;

namespace Wild
{
    internal sealed class PaintToolController : ToolHeadController
    {
        /// <summary>
        /// Orders paintables by their paintContent id with string.Compare; the private constructor
        /// means the shared Instance is the only way to get one.
        /// </summary>
        private class PaintableComparer : IComparer<IPaintable>
        {
            private PaintableComparer() { }

            public int Compare(IPaintable x, IPaintable y)
            {
                return string.Compare(x.paintContent.id, y.paintContent.id);
            }

            public static PaintableComparer Instance = new PaintableComparer();
        }

        /// <summary>
        /// Holds the tool's persisted state, filled only through the color and materialId setters
        /// below.
        /// </summary>
        private readonly PaintToolSerializer data = new PaintToolSerializer();
        private PaintController paintController = new PaintController();
        private UIPanelToolController uiPanel;
        private UIViewController uiView;

        private string _materialId = "";
        private UnityEngine.Color _color;

        /// <summary>
        /// Palette whose indices match the selection indices of paintController, both when a
        /// selection arrives and when one is shown.
        /// </summary>
        [UnityEngine.SerializeField] private UnityEngine.Color[] colorValues;

        /// <summary>
        /// Stays null until Attach creates it as a HashSet, so focus methods must not run before
        /// Attach.
        /// </summary>
        private ICollection<IPaintable> paintableFocus;
        private VRToolController.IVRToolTrackpadButtonAction eyedropContextAction;

        public override ISerializer serializer
        {
            get { return data; }
        }

        /// <summary>
        /// The setter stores the color into the serializer as a Quaternion with w fixed at 1, so
        /// alpha is not kept there: (0.2, 0.4, 0.6, 0.5) is stored as (0.2, 0.4, 0.6, 1).
        /// </summary>
        private UnityEngine.Color color
        {
            get { return _color; }
            set
            {
                _color = value;
                data.color = new UnityEngine.Quaternion(value.r, value.g, value.b, 1f);
            }
        }

        private string materialId
        {
            get { return _materialId; }
            set
            {
                // Null becomes "", so both the field and the serializer only ever see a string,
                // and later IsNullOrEmpty checks treat both cases alike.
                _materialId = string.IsNullOrEmpty(value) ? "" : value;
                data.materialId = _materialId;
            }
        }

        /// <summary>
        /// Seeds the focus set from whatever the cursor already touches, so objects hit before the
        /// tool was attached still count.
        /// </summary>
        private void UpdatePaintableFocus(CursorController cursor)
        {
            var focus = cursor.focus;
            for (var i = 0; i < focus.Count; i++)
            {
                AddPaintableFocus(cursor, focus[i]);
            }
        }

        /// <summary>
        /// Run on each held collision to track changes in interactability: a tracked paintable that
        /// stops being interactable is dropped, and an untracked one that becomes interactable is
        /// added.
        /// </summary>
        private void UpdatePaintableFocus(CursorController cursor, IAbility ability)
        {
            // Only some abilities implement the IPaintable interface.
            var paintable = ability as IPaintable;
            if (paintable == null)
            {
                return;
            }

            if (paintableFocus.Contains(paintable))
            {
                if (!paintable.IsInteractable(cursor))
                {
                    RemovePaintableFocus(paintable);
                }
            }
            else if (paintable.IsInteractable(cursor))
            {
                AddPaintableFocus(cursor, paintable);
            }
        }

        private void AddPaintableFocus(CursorController cursor, IPaintable paintable)
        {
            if (paintable.IsInteractable(cursor))
            {
                paintableFocus.Add(paintable);
            }

            // Enable the use of an eyedropper if we point it at _any_ paintable object.
            // Future paintable objects may choose not to be interactable by default,
            // so interactability should not be mapped directly from eye dropper interactions.
            if (paintableFocus.Count == 1)
            {
                EnableEyedropAction();
            }
        }

        private void AddPaintableFocus(CursorController cursor, IAbility ability)
        {
            // Only some abilities implement the IPaintable interface.
            var paintable = ability as IPaintable;
            if (paintable == null)
            {
                return;
            }
            AddPaintableFocus(cursor, paintable);
        }

        private void RemovePaintableFocus(IPaintable paintable)
        {
            // Remove returns false for a paintable not in the set, so a second removal, as from
            // both a collision Up and a destroy message, cannot disable the eyedrop again.
            if (paintableFocus.Remove(paintable))
            {
                // Test for zero here in case Remove was called due to either the 
                // collision or destroy events for the paintable ability.
                if (paintableFocus.Count == 0)
                {
                    DisableEyedropAction();
                }
            }
        }

        private void RemovePaintableFocus(IAbility ability)
        {
            // Only some abilities implement the IPaintable interface.
            var paintable = ability as IPaintable;
            if (paintable == null)
            {
                return;
            }
            RemovePaintableFocus(paintable);
        }

        private void ClearPaintableFocus()
        {
            // Clears the set and removes the eyedrop action together, so the tool body is not left
            // with an action for an empty set.
            paintableFocus.Clear();
            DisableEyedropAction();
        }

        private void EnableEyedropAction()
        {
            this.toolBody.ContextAction = eyedropContextAction;
        }

        private void DisableEyedropAction()
        {
            this.toolBody.ContextAction = null;
        }

        //--------------------------------------------------
        // Tool Specific
        //--------------------------------------------------
        public override void Attach(DeviceController device, CursorController cursor)
        {
            // Order matters here: paintController must exist before UpdatePaintUIController, and
            // paintableFocus must exist before the destroy handler and the initial focus scan.
            base.Attach(device, cursor);

            toolBody.SetHelpVideoURL("https://downloads.example/product/help/PAINT", (string)howtoCameraTip);

            paintController = new PaintController();
            paintController.Init(cursor.player);
            WildspaceController.Instance.RegisterInterface("PA", paintController);
            paintController.colorIndex.OnChanged += OnColorIndexChanged;

            // UI Panel
            uiPanel = new UIPanelToolController(cursor.player, "gts_paint");
            uiView = new UIViewController();
            uiView.uiViewId = "PA";
            uiPanel.Contents = uiView;
            SendPartnerMessage("ws_Attach_ToolSettings", uiPanel);

            // Starts from the material pack's current values, assigned through the setters so the
            // serializer is filled too.
            color = player.room.materialPack.currentColor;
            materialId = player.room.materialPack.currentMaterialId;
            UpdatePaintUIController();

            paintableFocus = new HashSet<IPaintable>();

            eyedropContextAction = new VRToolController.SimpleTrackpadButtonDownAction(EyeDrop, kUIIcon_Eyedrop);

            // Destroyed abilities are removed from the focus set so the eyedrop never samples
            // them.
            port.msg.Add<IAbility>("ws_abl_dstr", RemovePaintableFocus);

            UpdatePaintableFocus(cursor);
        }

        public override void Detach()
        {
            // Reverses Attach: settings panel, destroy handler, focus set and eyedrop, palette
            // listener, then the registered interface.
            SendPartnerMessage("ws_Attach_ToolSettings", null);

            port.msg.Remove<IAbility>("ws_abl_dstr", RemovePaintableFocus);

            ClearPaintableFocus();
            
            paintController.colorIndex.OnChanged -= OnColorIndexChanged;
            WildspaceController.Instance.UnregisterInterface("PA");

            base.Detach();
        }

        private void OnColorIndexChanged(uint index)
        {
            // An index outside the palette is ignored; a valid one replaces the color, clears any
            // material so plain color is painted, and pushes both to the material pack.
            if (index < colorValues.Length)
            {
                color = colorValues[index];
                materialId = "";
                SetMaterialPackColor();
            }
        }

        public override ToolController OnInputEvent(InputArgs args)
        {
            var key = args.e.GetKey();
            var action = args.e.action;

            if (key == InputKey.TRIGGER_AXIS)
            {
                var focus = args.cursor.focus;

                // Hide ray indicators when I start painting on a wall
                if (action == InputEvent.Action.Down)
                {
                    DisablePointerRay();
                }

                // Down and HeldDown both paint, so a stroke gathers results across many events
                // until Up.
                if (action == InputEvent.Action.Down || action == InputEvent.Action.HeldDown)
                {
                    bool paintSuccessfull = false;
                    foreach (var ability in focus)
                    {
                        var paint = ability as IPaintable;
                        if (paint != null && paint.IsInteractable(args.cursor) && !paint.isLocked)
                        {
                            UpdatePainting(paint);
                            paintSuccessfull = true;
                        }
                    }

                    // Continue to handle input if we successfully found a paintable target.
                    if (paintSuccessfull)
                    {
                        return this;
                    }
                }
                else if (action == InputEvent.Action.Up)
                {
                    // Up restores the pointer ray hidden on Down and commits the stroke.
                    EnablePointerRay();
                    StopPainting();
                }
            }
            else if (key == InputKey.COLLISION)
            {
                var ci = ((CollisionInputEvent)args.e);

                // Always keep track of interactive objects the cursor is semi-sing.
                if (action == InputEvent.Action.Down)
                {
                    AddPaintableFocus(args.cursor, ci.ability);
                }
                else if (action == InputEvent.Action.HeldDown)
                {
                    UpdatePaintableFocus(args.cursor, ci.ability);
                }
                else if (action == InputEvent.Action.Up)
                {
                    RemovePaintableFocus(ci.ability);
                }
            }

            return base.OnInputEvent(args);
        }

        private void EyeDrop()
        {
            var found = false;
            // Uses the first interactable paintable met in set iteration and breaks after it, so
            // with several touched objects the choice follows HashSet order.
            foreach (var paint in paintableFocus)
            {
                if (paint.IsInteractable(rootCursor))
                {
                    found = true;
                    materialId = paint.currentMaterialId;

                    // try to pick up the texture first
                    if (!string.IsNullOrEmpty(materialId))
                    {
                        color = new UnityEngine.Color(-1, -1, -1, -1);
                        break;
                    }

                    color = paint.currentColor;
                    // Without a material, a color with positive alpha is taken; otherwise white
                    // with no material is used.
                    if (color.a > 0)
                    {
                        break;
                    }
                    else
                    {
                        // Shouldn't happen now that all paintables are coloured by default.
                        UnityEngine.Debug.LogWarning("Sampled paintable without a materialId or color.  How did this happen?");
                        color = UnityEngine.Color.white;
                        materialId = "";
                        break;
                    }
                }
            }

            // If it didn't find anything, default to this
            if (!found)
            {
                color = UnityEngine.Color.white;
                materialId = "";
            }

            SetMaterialPackColor();
            UpdatePaintUIController();
        }

        private void SetMaterialPackColor()
        {
            player.room.materialPack.SetColor(color);
            player.room.materialPack.SetMaterial(materialId);
        }

        private void UpdatePaintUIController()
        {
            // With no material, selects the first palette entry whose LInftyDeltaNorm distance
            // from the current color is at most kColorCloseness; a material or no close entry
            // clears the selection.
            if (string.IsNullOrEmpty(materialId))
            {
                UnityEngine.Color colorToCompare = this.color;
                for (var i = 0; i < colorValues.Length; i++)
                {
                    if (WildMath.WMath.LInftyDeltaNorm(colorToCompare, colorValues[i]) <= kColorCloseness)
                    {
                        paintController.SetSelection((uint)i);
                        return;
                    }
                }
            }

            paintController.ClearSelection();
        }

        //--------------------------------------------------
        // Messaging
        //--------------------------------------------------
        private readonly System.Collections.Generic.List<ContentUpdate> oldContent = new System.Collections.Generic.List<ContentUpdate>();
        private readonly System.Collections.Generic.List<ContentUpdate> newContent = new System.Collections.Generic.List<ContentUpdate>();

        /// <summary>
        /// Records before and after content only for successful results, keeping both lists the
        /// same length and in matching order.
        /// </summary>
        private void UpdatePainting(IPaintable paint)
        {
            var paintResults = paint.Paint(color, materialId);
            foreach (var res in paintResults)
            {
                if (res.succesfull)
                {
                    oldContent.Add(res.paintUpdateBefore);
                    newContent.Add(res.paintUpdateAfter);
                }
            }
        }

        private void StopPainting()
        {
            // An empty stroke registers no action; otherwise one COLOR action covers the whole
            // stroke and the lists are cleared for the next one.
            if (oldContent.Count > 0)
            {
                RegisterAction(new ContentChangeAction(oldContent, newContent, Wildspace.Actions.COLOR));
                oldContent.Clear();
                newContent.Clear();
            }
        }

        /// <summary>
        /// Largest distance at which UpdatePaintUIController still treats the current color as a
        /// palette entry.
        /// </summary>
        private const float kColorCloseness = 0.003921569f;

        private static ToolUI2VC.IconInfoPacked kUIIcon_Eyedrop = new ToolUI2VC.IconInfoPacked(3u, 0u);

        private static LocalizedString howtoCameraTip = new LocalizedString("HowToPaintTip");
    }
}
