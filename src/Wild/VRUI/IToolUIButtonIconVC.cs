/*
 * Button icon state: a set-only Visible flag, a read-only tooltip message and four get-set flags
 * for enabled, focus, selected and locked.
 */
namespace Wild.VRUI {
    public interface IToolUIButtonIconVC {
        bool Visible { set; }
        string tooltipMessage { get; }

        bool isEnabled { get; set; }
        bool hasFocus { get; set; }
        bool isSelected { get; set; }
        bool isLocked { get; set; }
    }
}
