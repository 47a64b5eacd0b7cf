using System;


namespace Wild
{
    internal interface IBoolController
    {
        bool Value { set; }
        void Toggle();
    }


    internal interface IBoolView : IView
    {
        event Action<bool> OnChanged;
        bool Value { get; }
    }


    internal interface IFloatView : IView
    {
        event Action<float> OnChanged;
        float Value { get; }
    }


    internal interface IListView<T> : IView
    {
        event Action OnChanged;
        int Count { get; }
        T this[int index] { get; }
    }


    internal interface IStringController
    {
        string Value { set; }
    }


    internal interface IStringView : IView
    {
        event Action<string> OnChanged;
        string Value { get; }
    }


    internal interface ITextureView : IView
    {
        UnityEngine.Texture Texture { get; }
        event Action<UnityEngine.Texture> OnChanged;
    }


    internal interface IUIntController : IController
    {
        uint Value { set; }
    }


    internal interface IUIntView : IView
    {
        event Action<uint> OnChanged;
        uint Value { get; }
    }


    internal interface IValueController<T> where T : struct
    {
        T Value { set; }
    }


    internal interface IValueView<T> where T : struct
    {
        T Value { get; }
        event Action<T> OnChanged;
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
