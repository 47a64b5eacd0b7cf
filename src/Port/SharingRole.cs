namespace Port
{
    public enum SharingRole // least to most privilege
    {
        /// <summary>
        /// None and Sender alias Empty and View; they add no extra privilege levels.
        /// </summary>
        Empty, View, Edit, Admin, Owner, None = Empty, Sender = View,
    };
}
