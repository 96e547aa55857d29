// Stand-in for vStrips' own vStripsComms.dll, which can't be had: it holds only what LibraryTester looks
// at, the types vStripsComms and vStripsCommsHttp, and the file version that vStripsComms.csproj sets.

namespace vStripsComms
{
    public class vStripsComms
    {
    }

    public class vStripsCommsHttp
    {
    }
}
