/*
 * A concrete, empty subclass of the abstract SpaceVC that inherits all of its behaviour unchanged.
 */
namespace Wild
{
    public class Loading_Controller : SpaceVC
    {
    }
}
