/*
 * Pairs controller and view interfaces for avatar settings. The controller side has write-only
 * setters for nine part ids and five color ints, plus Randomize. The view side exposes the same
 * fourteen values as getters and raises OnChanged with itself. Each settings interface nests its
 * description interface next to a bool for legacy avatars.
 */
using System;

namespace Wild
{
    internal interface IAvatarSettingsController : IController
    {
        IBoolController UseLegacyAvatar { get; }
        IAvatarDescController AvatarDescController { get; }
    }


    internal interface IAvatarSettingsView : IView
    {
        IBoolView UseLegacyAvatar { get; }
        IAvatarDescView AvatarDescView { get; }
    }


    internal interface IAvatarDescController : IController
    {
        /// <summary>
        /// Setters only, so nothing in this interface reads the values back.
        /// </summary>
        string BodyId { set; }
        string ClothingId { set; }
        string HeadId { set; }
        string EyesId { set; }
        string BrowId { set; }
        string MouthId { set; }
        string HairId { set; }
        string FacialHairId { set; }
        string GlassesId { set; }
        int SkinColor { set; }
        int MouthColor { set; }
        int HairColor { set; }
        int ClothingColor { set; }
        int GlassesColor { set; }
        void Randomize();
    }


    internal interface IAvatarDescView : IView
    {
        /// <summary>
        /// The handler receives the view itself, so a single handler can read every getter below.
        /// </summary>
        event Action<IAvatarDescView> OnChanged;
        string BodyId { get; }
        string ClothingId { get; }
        string HeadId { get; }
        string EyesId { get; }
        string BrowId { get; }
        string MouthId { get; }
        string HairId { get; }
        string FacialHairId { get; }
        string GlassesId { get; }
        int SkinColor { get; }
        int MouthColor { get; }
        int HairColor { get; }
        int ClothingColor { get; }
        int GlassesColor { get; }
    }
}
