using System.ServiceModel;
using System.ServiceModel.Web;

namespace Everywhere.Service.Interop
{
    /// <summary>
    /// Each level is a separate bit, so levels can be combined into a mask. For example, Error |
    /// Warning gives 0x3. New values must stay powers of two.
    /// </summary>
    public enum LogLevel : int
    {
        /// <summary>
        ///     Defines Level : error
        /// </summary>
        Error = 0x1,
        /// <summary>
        ///     Defines Level : warning
        /// </summary>
        Warning = 0x2,
        /// <summary>
        ///     Defines Level : success
        /// </summary>
        Success = 0x4,
        /// <summary>
        ///     Defines Level : failed
        /// </summary>
        Failed = 0x8,
        /// <summary>
        ///     Defines Level : internal
        /// </summary>
        Internal = 0x10,
        /// <summary>
        ///     Defines Level : message
        /// </summary>
        Msg = 0x20,
        /// <summary>
        ///     Defines Level : debug
        /// </summary>
        Debug = 0x40,
        /// <summary>
        ///     Defines Level : deepdebug
        /// </summary>
        DeepDebug = 0x80,
    }
}
