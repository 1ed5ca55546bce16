/*
 * Reads a command word from args[0], creates MyMethods through IMyInterface and prints what the
 * matching method returns for the text in args[1]. An unknown word prints nothing, and too few
 * arguments throw IndexOutOfRangeException.
 */
using System;
using System.IO;
using UpdtValues;

namespace UpdtValues.Example
{
    /// <summary>
    /// 示例：代替 COM 宿主（产测工具、web server）创建 MyMethods 并调用一个方法
    /// 用法：UpdtValues.Example.exe send|save|para|bin|device|updatec 参数
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            IMyInterface host = new MyMethods();
            switch (args[0])
            {
                case "send":
                    Console.WriteLine(host.SendParameters(args[1]));
                    break;
                case "save":
                    Console.WriteLine(host.SaveParameters(args[1]));
                    break;
                case "para":
                    Console.WriteLine(host.Para(args[1]));
                    break;
                case "bin":
                    byte[] data;
                    int length;
                    // The bytes are written only when found is true, to a file in the working
                    // directory named by the bin name itself, which replaces any file already
                    // there.
                    bool found = host.TransferBinContent(args[1], out data, out length);
                    Console.WriteLine(found + " " + length);
                    if (found)
                        File.WriteAllBytes(args[1], data);
                    break;
                case "device":
                    string parameters;
                    Console.WriteLine(host.TransferDeviceParameter(args[1], out parameters) + " " + parameters);
                    break;
                case "updatec":
                    // UpdateParameters_C is called as a static method of MyMethods, not through
                    // host.
                    Console.WriteLine(MyMethods.UpdateParameters_C(args[1]));
                    break;
            }
        }
    }
}
