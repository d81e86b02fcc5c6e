/*
 * Turns compiler-supplied caller file paths into shorter forms. It strips a configured base
 * directory prefix or keeps only the file name.
 */
using System.IO;
using System.Runtime.CompilerServices;

namespace Bloom.QuavoTra.Common
{
    /// <summary>
    /// 辅助代码：
    /// 设置打包时传入的 path
    /// 使用 __FILE__ ：获取更短的文件名
    /// 使用 __FILE_NAME__ 代替文件名
    /// </summary>
    public static class SourceCode
    {
        static string BasePath = string.Empty;
        static int BasePathLength = 0;
        public static void SetBasePath(string basePath)
        {
            // The length is cached for the Substring in __FILE__.
            BasePath = basePath;
            BasePathLength = BasePath.Length;
        }

        public static string __FILE__([CallerFilePath] string fileName = "")
        {
            if (fileName.StartsWith(BasePath))
            {
                // With base "/src/", the path "/src/Ui/Form.cs" becomes "Ui/Form.cs". Paths
                // outside the base come back unchanged.
                return fileName.Substring(BasePathLength);
            }
            else
            {
                return fileName;
            }
        }

        public static string __FILE_NAME__([CallerFilePath] string fileName = "")
        {
            return Path.GetFileName(fileName);
        }
    }
}
