/*
 * Builds the string keys that portfolio messages and state are stored under, and declares the
 * enums and small request and argument types that portfolio controllers and views exchange.
 * Channel keys are a fixed prefix plus a person id. Item and event keys extend that channel key,
 * so every key for one person shares a common start. Switch keys are built without the prefix.
 * GetPortfolioItemType maps a content object to the item category the portfolio shows for it.
 */
using System;

namespace Wild
{
    public static class Portfolio
    {
        public const string KEY_PREFIX = "_pf"; // Portfolio state keys use this prefix. Do not change.
        public const string KEY_STATE = "_state"; // Do not change.

        /// <summary>
        /// The key is the prefix joined directly to the id with no separator, so person "abc" gives
        /// "_pfabc".
        /// </summary>
        public static string GetChannelKey(string personId)
        {
            return KEY_PREFIX + personId;
        }

        public static string GetItemKey(string personId, string itemId)
        {
            // Extends the channel key, so person "abc" and item "x" give "_pfabc_Ix".
            return GetChannelKey(personId) + "_I" + itemId;
        }

        public static string GetEventKey(string personId, Events ev)
        {
            // The key uses the enum's integer value, not its name, so reordering Events changes
            // every key. For example, UPDATE_ITEM is 3, so person "abc" gives "_pfabc_E3".
            return GetChannelKey(personId) + "_E" + (int)ev;
        }

        public static string GetEventKey(string personId, Mode mode, Events ev)
        {
            // Both the mode and the event are written as integers, so the sender and the listener
            // must use the same enum order. For example, TOOLS (0) with GET_SCROLL_PARAMS (4)
            // gives "_pfabc_M0_E4".
            return GetChannelKey(personId) + "_M" + (int)mode + "_E" + (int)ev;
        }

        public static string GetSwitchKey(string personId, Switch switchId)
        {
            // Unlike the other keys there is no prefix here. The enum is concatenated by its name,
            // so person "abc" and CLOSE give "abc_CLOSE".
            return personId + "_" + switchId;
        }

        public static string GetTeamSwitchKey(string personId, string teamId)
        {
            // Uses the same "id_suffix" shape as GetSwitchKey, with the team id as the suffix.
            return personId + "_" + teamId;
        }

        public delegate void ConfirmResult(bool confirmed);

        public enum State
        {
            CLOSED,
            OPEN
        }

        public enum EditState
        {
            EDIT_ITEM,
            CREATE_SPACE,
            SAVE_ITEM
        }

        /// <summary>
        /// Values combine bitwise, so a mode can request both scroll buttons at once: ScrollLeft |
        /// ScrollRight equals 3.
        /// </summary>
        [Flags]
        public enum ModeButtons
        {
            None = 0,
            ScrollLeft = 1,
            ScrollRight = 2
        }

        [Flags]
        public enum PropTypeFlags
        {
            NONE = 0,
            VIDEO = 1 << 0
        }

        public enum Mode
        {
            TOOLS,
            LIBRARY,
            PEOPLE,
            EDIT,
            CONFIRM,
            SHARING,
            MATERIALS,
            QUICK_ACCESS,
        }

        public enum Switch
        {
            CLOSE,
            CLEAR,
            BYPASS,
            TOOLS,
            LIBRARY,
            PEOPLE,
            CONFIRM,
            SHARING,
            MATERIALS,
            BACK,
            CANCEL,
            ACCEPT,
            DELETE,
            ADD,
            TEAM,
            KEYBOARD,
            COLLECTION,
            OBJECTS,
            SPACES,
            ALL,
            AUDIO,
            HOME,
            LOGOUT,
            AVATARCUSTOMIAZATION,
            RECENTS,
            PROJECTS,
            NONE,
        }

        public static Switch ItemToSwitch(ItemType item)
        {
            // Only prop, collection, space and empty items have a matching switch. Because ITEM is
            // an alias of PROP, it also maps to OBJECTS.
            switch (item)
            {
                case ItemType.PROP:         return Switch.OBJECTS;
                case ItemType.COLLECTION:   return Switch.COLLECTION;
                case ItemType.SPACE:        return Switch.SPACES;
                case ItemType.EMPTY:        return Switch.ALL;
            }
            // TOOL, PERSON, MATERIAL and PROJECT reach this point and get NONE.
            return Switch.NONE;
        }

        public enum Events
        {
            UPDATE_STATE,
            UPDATE_LISTENING,
            UPDATE_POSITION,
            UPDATE_ITEM,
            GET_SCROLL_PARAMS,
            SCROLL_CMD,
            SWITCH,
            CREATE,
            SAVE,
            FINISH_SAVE,
            FOCUS,
            SHOW_MODE,
            SHOW_SWITCH,
            EDIT_ITEM,
            START_CONFIRM,
            SELECT_COLLECTION
        }

        public enum ScrollCmdType
        {
            Drag,
            DragStop,
            PageForwardDown,
            PageForwardUp,
            PageBackwardsDown,
            PageBackwardsUp
        }

        public enum ItemType
        {
            TOOL,
            PROP,
            SPACE,
            PERSON,
            COLLECTION,
            MATERIAL,
            PROJECT,
            EMPTY,
            /// <summary>
            /// ITEM has the same value as PROP, so the two compare equal and cannot be told apart
            /// at runtime.
            /// </summary>
            ITEM = PROP
        }

        public enum ItemUpdateType
        {
            TRANSFORM,
            RESET_TRANSFORM,
            LAYER_JUMP
        }

        [Flags]
        public enum ItemFilter
        {
            NONE = 0,
            TOOL = 1 << 0,
            PROP = 1 << 1,
            SPACE = 1 << 2,
            PERSON = 1 << 3,
            COLLECTION = 1 << 4,
            MATERIAL = 1 << 5,
            PROJECT = 1 << 6,
            /// <summary>
            /// -1 has every bit set, so ALL matches every flag, including any added later.
            /// </summary>
            ALL = -1,
        }

        /// <summary>
        /// A controller creates this with its item count and sends it out. A responder fills the
        /// limits and sets answered; until answered is set, the other fields hold no meaningful
        /// values.
        /// </summary>
        public class ScrollRequest
        {
            public readonly int count;
            public bool answered;
            public float maxScroll;
            public float pageSize;
            public float pageStep;
            
            public ScrollRequest(int count)
            {
                this.count = count;
            }
        }

        public class SaveRequest
        {
            public bool saved;
        }
        /// <summary>
        /// An immutable scroll input. value carries the drag delta for Drag and the release
        /// velocity for DragStop; the page commands use the one-argument constructor, which leaves
        /// it at 0.
        /// </summary>
        public struct ScrollCmd
        {
            public readonly ScrollCmdType type;
            public readonly float value;

            public ScrollCmd(ScrollCmdType type, float value)
            {
                this.type = type;
                this.value = value;
            }

            public ScrollCmd(ScrollCmdType type)
            {
                this.type = type;
                this.value = 0;
            }
        }

        public class UpdateItemArgs
        {
            public ItemUpdateType itemUpdateType;
            public string itemId;
            public string layerKey;
            public TransformSerializer transform = null;
        }

        /// <summary>
        /// The checks run in order and the first match wins. Cubes, groups, props, sketches and
        /// browsers all become PROP; project folders and plain folders become COLLECTION. When
        /// nothing matches, the lookup repeats on c.src, following the chain until a match or a
        /// null src gives EMPTY.
        /// </summary>
        public static ItemType GetPortfolioItemType(Port.Content c)
        {
            if (c.IsCube())
            {
                return ItemType.PROP;
            }
            if (c.IsGroup())
            {
                return ItemType.PROP;
            }
            if (c.IsMaterial())
            {
                return ItemType.MATERIAL;
            }
            if (c.IsProjectFolder())
            {
                return ItemType.COLLECTION;
            }
            if (c.IsProp())
            {
                return ItemType.PROP;
            }
            if (c.IsSpace())
            {
                return ItemType.SPACE;
            }
            if (c.IsFolder())
            {
                return ItemType.COLLECTION;
            }
            if (c.IsSketch())
            {
                return ItemType.PROP;
            }
            if (c.IsBrowser())
            {
                return ItemType.PROP;
            }
            if (c.src != null)
            {
                return GetPortfolioItemType(c.src);
            }
            return ItemType.EMPTY;
        }
    }
}
