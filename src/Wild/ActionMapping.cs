/*
 * Keeps, for one button, a list of candidate actions ordered by descending Priority and binds the
 * highest one to the button. ActionMapper re-sorts on each add or remove and passes the new head
 * to Button.SetAction. Button remembers which action received OnDown, so Held and Up reach that
 * same action. It defers a rebind until release unless told to switch immediately, in which case
 * the held action gets OnCanceled. ButtonAction gives empty defaults for every callback, so
 * subclasses override only what they need plus Priority.
 */
using System;
using System.Collections.Generic;

namespace Wild
{
    internal class ButtonActionComparer : IComparer<IButtonAction>
    {
        public static ButtonActionComparer Instance { get { return new ButtonActionComparer(); } }

        private ButtonActionComparer() { }

        /// <summary>
        /// Subtracting x from y puts higher priorities first: priorities 5 and 2 give 2 - 5 = -3,
        /// so the 5 sorts ahead. List.Sort is not stable, so equal priorities have no guaranteed
        /// order.
        /// </summary>
        public int Compare(IButtonAction x, IButtonAction y)
        {
            return y.Priority - x.Priority;
        }
    }

    public class ActionMapper<T>
    {
        private readonly IButton<T> button;
        private readonly List<IButtonAction<T>> actionList;

        public ActionMapper(IButton<T> button)
        {
            this.button = button;
            actionList = new List<IButtonAction<T>>();
        }

        public void AddAction(IButtonAction<T> action)
        {
            actionList.Add(action);
            if (actionList.Count > 1)
            {
                actionList.Sort(ButtonActionComparer.Instance);
            }
            // Not immediate, so a button that is currently held keeps its action and the new head
            // is bound on release.
            button.SetAction(actionList[0], false);                
        }

        public void RemoveAction(IButtonAction<T> action)
        {
            if (actionList.Count > 0)
            {
                // The head before removal is the bound action; if that one is removed, the rebind
                // below is immediate and cancels any press in progress.
                IButtonAction<T> existingAction = actionList[0];
                if (actionList.Remove(action))
                {
                    int numActions = actionList.Count;
                    if (numActions > 1)
                    {
                        actionList.Sort(ButtonActionComparer.Instance);
                    }
                    // If no actions remaining, this will set to no action.
                    button.SetAction((numActions > 0) ? actionList[0] : null, existingAction == action);
                }
            }
        }
    }

    internal abstract class Button<T> : IButton<T>
    {
        public abstract string Tooltip { set; }

        public void OnDown(T value)
        {
            // The action bound at press time receives the whole press, even if SetAction changes
            // the binding meanwhile.
            downAction = boundAction;
            boundAction?.OnDown(value);
        }

        public void OnHeld(T value)
        {
            downAction?.OnHeld(value);
        }

        public void OnUp(T value)
        {
            downAction?.OnUp(value);
            downAction = null;
            // A rebind deferred during the press is applied on release.
            if(pendingAction != null && pendingAction != boundAction)
            {
                BindAction(pendingAction);
            }
        }

        private void BindAction(IButtonAction<T> action)
        {
            pendingAction = null;
            if (boundAction != null)
            {
                // The outgoing action's tooltip is cleared before that action is told it was
                // unbound, and the new action is told only after it is stored.
                Tooltip = null;
                boundAction.OnUnbound(this);
            }
            boundAction = action;
            boundAction?.OnBound(this);
        }

        public void SetAction(IButtonAction<T> action, bool immediately)
        {
            // Setting the action that is already bound changes nothing and also drops any deferred
            // change, so the button stays on it.
            if(boundAction == action)
            {
                pendingAction = null;
                return;
            }
            if (immediately)
            {
                if (downAction != null)
                {
                    downAction?.OnCanceled();
                    downAction = null;
                }
            }
            else if (downAction != null)
            {
                pendingAction = action;
                return;
            }
            BindAction(action);
        }

        private IButtonAction<T> downAction;
        private IButtonAction<T> boundAction;
        private IButtonAction<T> pendingAction;
    }

    abstract class ButtonAction<T> : IButtonAction<T>
    {
        public abstract int Priority { get; }

        public virtual void OnBound(IButton<T> button)
        {
        }

        public virtual void OnCanceled()
        {
        }

        public virtual void OnDown(T value) {
        }

        public virtual void OnHeld(T value) {
        }

        public virtual void OnUnbound(IButton<T> button)
        {
        }

        public virtual void OnUp(T value) {
        }
    }
}
