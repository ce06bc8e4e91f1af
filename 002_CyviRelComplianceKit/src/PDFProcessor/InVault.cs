/*
 * Where processing output goes; NotInVault is 0, the default value.
 */
namespace CyviRel.ComplianceKit.PDFProcessor
{
    public enum InVault
    {
        NotInVault,
        IsInVault
    }
}
