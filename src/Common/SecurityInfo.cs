namespace Torritix.Remediation.Agent.Common
{
    public static class SecurityInfo
    {
        // Thumbprints accepted on plugins: none of the signing certificate is known yet.
        public static readonly string[] ValidHashes = new string[0];
    }
}
