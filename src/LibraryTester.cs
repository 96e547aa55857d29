/*
 * Reports whether the assembly that holds vStripsComms has a type whose name contains
 * "vStripsCommsHttp" and whether that assembly's file version is at least the required packed
 * version.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using vStripsComms;

namespace vStripsStart
{
    class LibraryTester
    {
        public bool HasHttp(uint requiredVersion)
        {
            bool reply = false;

            Assembly a = Assembly.GetAssembly(typeof(vStripsComms.vStripsComms));

            if (a != null)
            {
                Type[] allTypes = a.GetTypes();

                foreach (Type t in allTypes)
                {
                    // The flag is overwritten on each pass, so the break is what keeps a match.
                    reply = t.Name.Contains("vStripsCommsHttp");
                    if (reply)
                    {
                        break;
                    }
                }

                if (reply)
                {
                    FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(a.Location);
                    String[] ver = fvi.FileVersion.Split('.');

                    uint libVer = uint.Parse(ver[0]);
                    libVer = libVer << 8;
                    libVer |= uint.Parse(ver[1]);
                    libVer = libVer << 8;
                    libVer |= uint.Parse(ver[2]);
                    libVer = libVer << 8;
                    libVer |= uint.Parse(ver[3]);


                    Console.WriteLine(String.Format("LV {0:X4} RV {1:X4}", libVer, requiredVersion));

                    // requiredVersion must use the same byte packing. An older library turns a
                    // found type into false.
                    if (libVer < requiredVersion)
                    {
                        reply = false;
                    }
                }
            }

            return reply;
        }
    }
}
