/*
 * Runs a command string through /bin/bash -c and returns what it printed, standard output first
 * and then standard error, as one string. Both overloads escape double quotes, start the process
 * with redirected streams, and read stderr asynchronously while stdout is read. On any exception
 * they log it and return an empty string. The second overload also reads stdout one character at a
 * time and writes a reply to stdin when a prompt appears.
 */
using System;
using System.Diagnostics;
using PelteTor.Logger;

namespace Pelbenor.Components.Core
{
    /// <summary>
    /// 操作SHELL的辅助类
    /// </summary>
    public static class ShellUtility
    {
        /// <summary>
        /// 获取执行结果，直接返回完整的控制台输出
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        public static string GetResult(string command)
        {
            try
            {
                // Null, empty or whitespace-only commands never start a process and return "".
                if (string.IsNullOrWhiteSpace(command))
                {
                    return "";
                }
                using Process process = new Process();
                //有些命令带参数-前面会有空格，导致shell会当文件名执行，从而报错误。
                process.StartInfo.FileName = "/bin/bash";
                // Only double quotes are escaped so the command stays inside one quoted -c
                // argument; for example echo "hi" becomes -c "echo \"hi\"".
                command = command.Replace("\"", "\\\"");
                string arg = " -c \"" + command + "\"";
                process.StartInfo.Arguments = arg;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;
                process.Start();
                // Stderr is drained alongside, so a command that fills its pipe does not wait on us.
                var error = process.StandardError.ReadToEndAsync();
                string output = "";
                // Standard output is read until the process closes it, so this blocks until the
                // command finishes.
                output += process.StandardOutput.ReadToEnd();
                // Stderr is appended after stdout, so the two are not interleaved in the order
                // they were printed.
                output += error.Result;
                process.Close();
                process.Dispose();
                return output;
            }
            catch (Exception ex)
            {
                // Failures such as the process not starting are logged and surface to the caller
                // only as "".
                Log.Error(ex);
            }
            return "";
        }
        /// <summary>
        /// 有交互的命令行进程，如果进程输出了信息中包含（y|n），将自动将args的值输入。
        /// 一般用于执行类似脚本执行完成后，要提问是否按回车继续。
        /// </summary>
        /// <param name="command"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public static string GetResult(string command, string args)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(command))
                {
                    return "";
                }
                using Process process = new Process();
                //有些命令带参数-前面会有空格，导致shell会当文件名执行，从而报错误。
                process.StartInfo.FileName = "/bin/bash";
                command = command.Replace("\"", "\\\"");
                string arg = " -c \"" + command + "\"";
                process.StartInfo.Arguments = arg;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;
                // Stdin is redirected so the reply in args can be typed into the running script.
                process.StartInfo.RedirectStandardInput = true;
                process.Start();
                var error = process.StandardError.ReadToEndAsync();
                var output = new System.Text.StringBuilder();
                // Stdout is read as it comes, so the answer is written while the script waits at
                // a prompt that ends with the literal text "(y|n)".
                int c;
                while ((c = process.StandardOutput.Read()) >= 0)
                {
                    output.Append((char)c);
                    // The cheap ')' test comes first, so the whole buffer is turned into a string
                    // only at a possible prompt end; each prompt gets its own reply.
                    if (c == ')' && output.ToString().EndsWith("(y|n)"))
                        process.StandardInput.WriteLine(args);
                }
                // This waits for stderr to finish before the combined text is returned.
                output.Append(error.Result);
                process.Close();
                process.Dispose();
                return output.ToString();
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            return "";
        }
    }
}
