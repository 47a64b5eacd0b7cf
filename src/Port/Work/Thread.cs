/*
 * Five work categories numbered 0 to 4. Where System.Threading is also imported, an unqualified
 * Thread is ambiguous.
 */
namespace Port.Work
{
    public enum Thread
    {
        Rest, Children, Upload, Edit, Download
    }
}
