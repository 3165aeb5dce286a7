/*
 * Runs one IInsuBusiness method by name on a new InsuBusiness, passing the text of a JSON file,
 * and prints what it returns. The named method must take exactly one string parameter, because
 * Invoke is given a one-element argument array.
 */
using System;
using System.IO;
using DordaVik;

namespace HisHost
{
    /// <summary>
    /// HIS 宿主示例：HisHost &lt;方法名&gt; &lt;入参json文件&gt;，用文件内容调用 InsuBusiness 的该方法并打印返回值
    /// </summary>
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // Exit code 2 means the argument count was wrong. Code 0 follows any invocation that
            // returns.
            if (args.Length != 2)
            {
                Console.Error.WriteLine("用法：HisHost <Method> <input.json>");
                return 2;
            }
            IInsuBusiness insu = new InsuBusiness();
            string input = File.ReadAllText(args[1]);
            Console.WriteLine(typeof(IInsuBusiness).GetMethod(args[0]).Invoke(insu, new object[] { input }));
            return 0;
        }
    }
}
