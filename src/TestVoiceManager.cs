/*
 * Copies the WAV resource embedded in the running assembly to a fixed file in the temp folder and
 * returns its path. Returns null when the resource is missing or empty, or when the copy fails.
 */
using System;
using System.IO;
using System.Reflection;

namespace MicAudioTest
{
    /// <summary>
    /// 测试音素材管理：把内嵌的测试音 WAV 抽取到临时目录。
    /// </summary>
    public static class TestVoiceManager
    {
        private const string ResourceName = "MicAudioTest.Resources.test_voice.wav";

        /// <summary>把内嵌测试音抽到临时目录，返回路径；无内嵌或失败则 null。</summary>
        public static string ExtractEmbeddedVoice()
        {
            try
            {
                using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName))
                {
                    if (s == null || s.Length == 0) return null;
                    string path = Path.Combine(Path.GetTempPath(), "MicAudioTest_test_voice.wav");
                    // FileMode.Create overwrites any earlier copy, so each call reuses the same
                    // path.
                    using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write))
                    {
                        s.CopyTo(fs);
                    }
                    return path;
                }
            }
            catch
            {
                return null;
            }
        }
    }
}
