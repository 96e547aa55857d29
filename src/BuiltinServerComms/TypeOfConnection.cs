/*
 * Lists the named kinds of connection a value can take.
 */
namespace vStripsStart.BuiltinServerComms
{
    public enum TypeOfConnection
    {
        /// <summary>
        /// Unknown is first, so it is the default zero value.
        /// </summary>
        Unknown,
        Live,
        Sweatbox,
        TestLive,
        TestSweatbox,
        admin
    };
}
