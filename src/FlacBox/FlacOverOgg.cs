/*
 * Declares a callback run at the end of a page, told whether that page is the last.
 */
namespace FlacBox
{
    #region Interface
    interface IPageble
    {
        void EndOfPage(bool last);
    }
    #endregion Interface
}
