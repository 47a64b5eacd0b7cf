/*
 * Small view interfaces. A float view and a texture view each pair a current value with an
 * OnChanged event. A radio item takes a set-only Selected flag and raises WantsSelection with a
 * uint. IResetable has a single Reset.
 */
using System;


namespace Wild
{
    internal interface IFloatView : IView
    {
        event Action<float> OnChanged;
        float Value { get; }
    }


    internal interface ITextureView : IView
    {
        UnityEngine.Texture Texture { get; }
        event Action<UnityEngine.Texture> OnChanged;
    }


    internal interface IRadioItem
    {
        bool Selected { set; }
        event Action<uint> WantsSelection;
    }


    internal interface IResetable
    {
        void Reset();
    }
}
