/*
 * Contract for evaluating fixture attributes into DMX output at a given address, and for reporting
 * its output count.
 */
using LE.Model;

namespace LE2.Model.Fixtures
{
    public interface OutputEvaluator
    {
        void setAttributes(LE.Model.Fixtures.Attribute[] attributes);
        void evaluate(int dmxAddress, IDMXChannelWriter writer, IDMXBuffer buffer);
        int NbOutputs { get; }
    }
}
