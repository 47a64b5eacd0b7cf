namespace Port
{
    /// <summary>
    /// An object the app attaches to the Api by key (Api.SetExtension/GetExtension).
    /// </summary>
    public interface IExtension
    {
    }
}
