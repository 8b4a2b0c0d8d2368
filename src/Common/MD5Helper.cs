/*
 * Hashes a file or a byte array with MD5 and returns the digest as 32 lowercase hex characters.
 * The Verify methods call the Compute methods and compare the result with an expected value,
 * turning every failure, including a missing file or null data, into false instead of an
 * exception.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace selrivia.CloudCpmputerN.Common
{
    /// <summary>
    /// MD5工具类，支持文件MD5计算与校验
    /// </summary>
    public static class Md5Helper
    {
        /// <summary>
        /// 计算本地文件的MD5值（小写）
        /// </summary>
        /// <param name="filePath">文件路径</param>
        /// <returns>MD5字符串（32位小写）</returns>
        /// <exception cref="FileNotFoundException">文件不存在</exception>
        public static string ComputeFileMd5(string filePath)
        {
            // Checked up front so a missing path gives a FileNotFoundException whose message
            // includes the path.
            if (!System.IO.File.Exists(filePath))
                throw new FileNotFoundException("文件不存在: " + filePath);

            using (var md5 = MD5.Create())
            using (var stream = System.IO.File.OpenRead(filePath))
            {
                // Hashing from the stream reads the file in buffers, so large files are not loaded
                // into memory at once.
                byte[] hash = md5.ComputeHash(stream);
                // BitConverter writes the 16 digest bytes as dash-separated uppercase pairs.
                // Removing the dashes and lowercasing leaves exactly 32 characters.
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// 计算字节数组的MD5值
        /// </summary>
        /// <param name="data">数据</param>
        /// <returns>MD5字符串（32位小写）</returns>
        public static string ComputeBytesMd5(byte[] data)
        {
            if (data == null)
                throw new ArgumentNullException(nameof(data));

            using (var md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(data);
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// 校验本地文件MD5是否与期望值一致（忽略大小写）
        /// </summary>
        /// <param name="filePath">文件路径</param>
        /// <param name="expectedMd5">期望的MD5值</param>
        /// <returns>true 表示一致</returns>
        public static bool VerifyFileMd5(string filePath, string expectedMd5)
        {
            // A null, empty or whitespace expected value never matches, and the file is not hashed
            // at all.
            if (string.IsNullOrWhiteSpace(expectedMd5))
                return false;
            try
            {
                string actual = ComputeFileMd5(filePath);
                // The comparison ignores case, so an uppercase expected digest still matches the
                // lowercase computed one.
                return string.Equals(actual, expectedMd5.ToLowerInvariant(), StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // Any error, such as a missing or locked file, is reported as a mismatch rather
                // than thrown.
                return false;
            }
        }

        /// <summary>
        /// 校验字节数组MD5是否与期望值一致（忽略大小写）
        /// </summary>
        /// <param name="data">数据</param>
        /// <param name="expectedMd5">期望的MD5值</param>
        /// <returns>true 表示一致</returns>
        public static bool VerifyBytesMd5(byte[] data, string expectedMd5)
        {
            if (string.IsNullOrWhiteSpace(expectedMd5))
                return false;
            try
            {
                string actual = ComputeBytesMd5(data);
                return string.Equals(actual, expectedMd5.ToLowerInvariant(), StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // A null array makes ComputeBytesMd5 throw ArgumentNullException, which ends here
                // as false.
                return false;
            }
        }
    }
}
