/*
 * Lets a cache take an incremental change of type TPatch through Update.
 */
namespace CyviRel.ComplianceKit.AdvancedNotifications.Models
{
    public interface IPatchableCache<TPatch>
    {
        void Update(TPatch patch);
    }
}
