namespace Port
{
    public enum LockLevel
    {
        Authority, // do I have rights to perform this operation?
        Ownership, // no authority to write, is content locked by me
        /// <summary>
        /// Every alias equals Ownership, so only two distinct values exist.
        /// </summary>
        TRANSIENT = Ownership, Fluid = Ownership, Transform = Ownership, Global = Ownership, self = Ownership, Soft = Ownership, TAKEN = Ownership
    };
}
