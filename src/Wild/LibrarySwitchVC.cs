/*
 * Initialises the base switch view, then passes the inspector-set switch state to the library
 * button.
 */
using UnityEngine;

namespace Wild
{
    public class LibrarySwitchVC : SwitchVC
    {
        public Portfolio.Switch state;
        public LibrarySwitchable libraryButton;

        public override void Init(PersonVC person)
        {
            base.Init(person);
            libraryButton.Init(state);
        }
    }
}
