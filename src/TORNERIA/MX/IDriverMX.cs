using TORNERIA.Base;
using Base.Utility;

namespace TORNERIA.MX
{
    public partial interface IDriverMX
    {
    }
}
