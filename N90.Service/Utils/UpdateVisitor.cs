/*
 * Refreshes every hardware node under a LibreHardwareMonitor computer: each node updates itself
 * and then passes the visitor to its sub-hardware, while sensors and parameters are left
 * untouched.
 */
using LibreHardwareMonitor.Hardware;

namespace N90.Service.Utils
{
    public class UpdateVisitor : IVisitor
    {
        public void VisitComputer(IComputer computer)
        {
            computer.Traverse(this);
        }

        public void VisitHardware(IHardware hardware)
        {
            hardware.Update();
            foreach (IHardware subHardware in hardware.SubHardware) subHardware.Accept(this);
        }

        public void VisitSensor(ISensor sensor)
        {
        }

        public void VisitParameter(IParameter parameter)
        {
        }
    }
}
