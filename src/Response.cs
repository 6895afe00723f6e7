/*
 * Integer result codes returned by the static Sync entry points; zero means success.
 */
namespace SeltaTra
{
    class Response
    {
        public const int OK = 0;
        public const int FileExist = -1;
        public const int FileNotExist = -2;
        public const int NotFoundAnyDevice = -6;
        public const int ToManyDevices = -7;
        public const int OtherError = -3;
    }
}
