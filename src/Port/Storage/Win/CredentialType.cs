/*
 * Credential type codes numbered 1 to 5, which leaves zero without a named member.
 */
namespace Port.Storage.Win
{
    internal enum CredentialType
    {
        Generic = 1,
        DomainPassword = 2,
        DomainCertificate = 3,
        DomainVisiblePassword = 4,
        Max = 5
    }
}
