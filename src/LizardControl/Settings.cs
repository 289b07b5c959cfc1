/*
 * Value type grouping the port number, six speed levels and two flags; each assignment or argument
 * passes an independent copy.
 */
namespace LizardControl
{
    public struct Settings
    {

        public int portNo { get; set; }
        public int zoomSpeed { get; set; }
        public int focusSpeed { get; set; }
        public int panSpeed { get; set; }
        public int tiltSpeed { get; set; }
        public int led1Speed { get; set; }
        public int led2Speed { get; set; }
        public bool bShowTestData { get; set; }
        public bool bInhibitDemoMode { get; set; }

    }
}
