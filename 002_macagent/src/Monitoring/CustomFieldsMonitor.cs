/*
 * Specializes the core custom-fields monitor so that each read of AuditInstance creates a new
 * Audit.
 */
using AlveNix.Cag.Core.Agent;
using AlveNix.Cag.Core.Agent.ExtensionPoints;


namespace MacAgent.Monitoring
{
    class CustomFieldsMonitor : AlveNix.Cag.Core.Agent.CustomFieldsMonitor
    {
        public override IAudit AuditInstance { get { return new Audit(); } }
    }
}
