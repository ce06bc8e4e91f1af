/*
 * Data holder that names a UI extension action by id, name, method and argument list.
 */
using System.Collections.Generic;

namespace CyviRel.ComplianceKit.VersionControl
{
    public class UIExtAction
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Method { get; set; }
        public List<object> Arguments { get; set; }
    }
}
