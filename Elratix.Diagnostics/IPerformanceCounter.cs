/*
 * Contract for a named counter component that is set up once from parameters through Intialize and
 * exposes its current Value.
 */
using System.Collections.Specialized;
using System.ComponentModel;

namespace Elratix.Diagnostics
{
    public interface IPerformanceCounter : IComponent
    {
        void Intialize(NameValueCollection parameters);

        string Name { get; }
        double Value { get; }
    }
}
