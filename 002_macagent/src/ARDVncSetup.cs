/*
 * Stands in as a Mac VNC setup whose setup and stop steps do nothing and which always reports the
 * driver as present and active.
 */
using AlveNix.Cag.Core.Exceptions;
using AlveNix.Cag.Core.Agent;

namespace MacAgent
{
    class ARDVncSetup : ISetupVnc
    {
        #region ISetupVnc Members

        public void Setup()
        {
        }

        public void GetVncDriverStatus(out bool exists, out bool active)
        {
            // Both out values are fixed at true, so callers never see a missing or inactive
            // driver.
            exists = true;
            active = true;
        }

        public void StopVnc()
        {
        }

        #endregion
    }
}
