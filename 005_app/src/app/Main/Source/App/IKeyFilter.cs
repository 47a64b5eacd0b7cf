namespace Port
{
    public interface IKeyFilter
    {
        bool Accept(string key);
    }
}
