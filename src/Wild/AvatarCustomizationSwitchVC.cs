/*
 * Initialises the base switch view, then gives the avatar customization button its switch id,
 * which defaults to AVATARCUSTOMIAZATION unless set in the inspector.
 */
using UnityEngine;

namespace Wild
{
    public class AvatarCustomizationSwitchVC : SwitchVC
    {
        public Portfolio.Switch state = Portfolio.Switch.AVATARCUSTOMIAZATION;
        public AvatarCustomizationSwitchable AvatarCustomizationButton;

        public override void Init(PersonVC person)
        {
            base.Init(person);
            AvatarCustomizationButton.Init(state);
        }
    }
}
