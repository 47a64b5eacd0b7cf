namespace Port
{
    public enum Units
    {
        Imperial = 1,
        Metric = 2
    }
}
