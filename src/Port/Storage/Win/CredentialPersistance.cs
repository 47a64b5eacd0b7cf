/*
 * Credential persistence levels numbered from 1, so zero matches no named member.
 */
namespace Port.Storage.Win
{
    internal enum CredentialPersistance
    {
        Session = 1,
        LocalMachine = 2,
        Enterprise = 3
    }
}
