/*
 * Decodes image bytes with ImageSharp into System.Drawing bitmaps that keep their alpha channel. A
 * single-frame image comes back as a new Bitmap that only the caller holds. A multi-frame image is
 * expanded into full-size frame bitmaps and a parallel list of delays kept by the wrapper, and the
 * first frame is returned. GetFrame, GetFrameDelay, FrameCount and IsAnimated read those two
 * lists, which stay aligned index for index. Dispose releases every stored frame, so bitmaps from
 * GetFrame or from a multi-frame load must not be used after it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Linq;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.Formats.Gif;
using SixLabors.ImageSharp.Metadata.Profiles.Exif;
using SixLabors.ImageSharp.Formats;

namespace selrivia.CloudCpmputerN.Common
{
    /// <summary>
    /// WebP解码器包装类，使用SixLabors.ImageSharp实现
    /// 支持静态WebP和动画WebP解码
    /// </summary>
    public class WebPWrapper : IDisposable
    {
        private bool disposed = false;
        /// <summary>
        /// Owned by this wrapper: replaced on each multi-frame load and set to null by Dispose,
        /// after which the ?. checks make the getters return null, 0 or defaults.
        /// </summary>
        private List<Bitmap> animationFrames;
        /// <summary>
        /// Delay in milliseconds for the frame at the same index in animationFrames.
        /// </summary>
        private List<int> frameDelays;

        /// <summary>
        /// 构造函数
        /// </summary>
        public WebPWrapper()
        {
            animationFrames = new List<Bitmap>();
            frameDelays = new List<int>();
        }

        /// <summary>
        /// 从字节数组加载WebP图像
        /// </summary>
        /// <param name="webpData">WebP图像数据</param>
        /// <returns>解码后的Bitmap对象</returns>
        public Bitmap LoadFromBytes(byte[] webpData)
        {
            try
            {
                // Empty input becomes an exception that the catch below turns into a null result.
                if (webpData == null || webpData.Length == 0)
                {
                    throw new ArgumentException("WebP数据为空");
                }

                using (var stream = new MemoryStream(webpData))
                {
                    // Pixels are decoded to Rgba32 whatever the source format; data ImageSharp
                    // cannot identify throws and also ends as null.
                    using (var image = SixLabors.ImageSharp.Image.Load<Rgba32>(stream))
                    {
                        if (image.Width <= 0 || image.Height <= 0)
                        {
                            throw new ArgumentException("无效的图像尺寸");
                        }

                        // 处理动画帧
                        if (image.Frames.Count > 1)
                        {
                            // Each multi-frame load replaces the stored frames and disposes the
                            // old bitmaps, including a first frame handed out before.
                            LoadAnimationFrames(image);
                            // Null here means every frame failed to convert.
                            return animationFrames?.Count > 0 ? animationFrames[0] : null;
                        }
                        else
                        {
                            // 单帧图像
                            var bitmap = LoadSingleFrame(image);

                            // This bitmap is not stored, so FrameCount and GetFrame still reflect
                            // the last multi-frame load, and the caller is responsible for
                            // disposing it.
                            return bitmap;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are reported only on the console and as a null result.
                Console.WriteLine("WebP解码错误：" + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// 加载动画帧
        /// </summary>
        /// <param name="image">ImageSharp图像对象</param>
        private void LoadAnimationFrames(Image<Rgba32> image)
        {
            // Old bitmaps are disposed before the lists are cleared, so nothing from an earlier
            // load stays alive here.
            animationFrames?.ForEach(oldFrame => oldFrame?.Dispose());
            animationFrames?.Clear();
            frameDelays?.Clear();

            Console.WriteLine($"Loading {image.Frames.Count} animation frames");

            // 获取原始尺寸（以第一帧为准）
            var originalWidth = image.Width;
            // The canvas takes the image's own size, and every frame is placed on a canvas of this
            // size.
            var originalHeight = image.Height;

            for (int i = 0; i < image.Frames.Count; i++)
            {
                try
                {
                    var frame = image.Frames[i];

                    // 获取帧延时（单位：毫秒）
                    int delay = 100;
                    try
                    {
                        // 尝试从GIF元数据中获取延时，如果失败则使用默认值
                        var gifMetadata = frame.Metadata.GetGifMetadata();
                        // GIF stores delays in hundredths of a second, hence the factor of 10: a
                        // FrameDelay of 5 becomes 50 ms, and 0 keeps the 100 ms default.
                        if (gifMetadata != null && gifMetadata.FrameDelay > 0)
                        {
                            delay = gifMetadata.FrameDelay * 10;
                        }
                    }
                    catch
                    {
                        // 如果元数据读取失败，保持默认延时
                        delay = 100;
                    }

                    // Added before the bitmap exists, so each path that drops the frame has to
                    // remove this entry again.
                    frameDelays?.Add(delay);

                    // 创建一个临时图像，包含完整帧
                    using (var tempImage = new Image<Rgba32>(originalWidth, originalHeight))
                    {
                        // 计算帧在画布中的位置（严格居中）
                        var offsetX = (originalWidth - frame.Width) / 2;
                        // Integer division centres a smaller frame: a 60-pixel-wide frame on a
                        // 100-pixel canvas gets offset 20, and equal sizes give 0.
                        var offsetY = (originalHeight - frame.Height) / 2;

                        // 逐像素复制帧内容
                        for (int y = 0; y < frame.Height; y++)
                        {
                            for (int x = 0; x < frame.Width; x++)
                            {
                                // The new canvas starts fully transparent, so any area the frame
                                // does not cover stays transparent in the result.
                                tempImage[x + offsetX, y + offsetY] = frame[x, y];
                            }
                        }

                        // 转换为Bitmap
                        var bitmap = ConvertToBitmap(tempImage);
                        if (bitmap != null)
                        {
                            // The frame keeps its own alpha channel; white pixels stay white.
                            animationFrames?.Add(bitmap);
                            Console.WriteLine($"Successfully loaded frame {i}");
                        }
                        else
                        {
                            // No exception is thrown on this path, so the delay already added
                            // is removed here to keep frameDelays in step with animationFrames.
                            frameDelays?.RemoveAt(frameDelays.Count - 1);
                            Console.WriteLine($"Failed to convert frame {i} to bitmap");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error loading frame {i}: {ex.Message}");
                    // 如果出错，移除最后添加的延时以保持一致性
                    if (frameDelays?.Count > animationFrames?.Count)
                    {
                        // A delay is removed only when its bitmap was never added, which keeps the
                        // two lists the same length.
                        frameDelays.RemoveAt(frameDelays.Count - 1);
                    }
                }
            }

            Console.WriteLine($"Loaded {animationFrames?.Count ?? 0} frames successfully");
        }

        /// <summary>
        /// 加载单帧图像
        /// </summary>
        /// <param name="image">ImageSharp图像对象</param>
        /// <returns>Bitmap对象</returns>
        private Bitmap LoadSingleFrame(Image<Rgba32> image)
        {
            var bitmap = ConvertToBitmap(image);

            return bitmap;
        }

        /// <summary>
        /// 将ImageSharp图像转换为Bitmap
        /// </summary>
        /// <param name="image">ImageSharp图像</param>
        /// <returns>Bitmap对象</returns>
        private Bitmap ConvertToBitmap(Image<Rgba32> image)
        {
            try
            {
                using (var memoryStream = new MemoryStream())
                {
                    // 创建PNG编码器，保存透明度信息
                    var pngEncoder = new PngEncoder
                    {
                        ColorType = PngColorType.RgbWithAlpha,
                        CompressionLevel = PngCompressionLevel.Level1
                    };

                    // 保存为PNG格式
                    image.Save(memoryStream, pngEncoder);
                    // The PNG just encoded is read back from the start of the same stream.
                    memoryStream.Position = 0;

                    // GDI+ needs the source stream for the whole life of a Bitmap built from it.
                    // This temporary bitmap is therefore copied into an independent 32-bit ARGB
                    // bitmap before the stream is disposed.
                    using (var tempBitmap = new Bitmap(memoryStream))
                    {
                        // 确保创建带透明通道的Bitmap副本
                        var resultBitmap = new Bitmap(
                            tempBitmap.Width,
                            tempBitmap.Height,
                            PixelFormat.Format32bppArgb
                        );

                        // 使用Graphics确保正确复制带Alpha通道的图像
                        using (var graphics = Graphics.FromImage(resultBitmap))
                        {
                            // Starting from a transparent surface keeps the source alpha instead
                            // of blending it onto a colour.
                            graphics.Clear(System.Drawing.Color.Transparent);
                            graphics.DrawImage(tempBitmap, 0, 0,
                                tempBitmap.Width, tempBitmap.Height);
                        }

                        // 验证生成的Bitmap是否有效
                        if (resultBitmap.Width <= 0 || resultBitmap.Height <= 0)
                        {
                            resultBitmap.Dispose();
                            throw new ArgumentException("创建的Bitmap无效");
                        }

                        return resultBitmap;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("转换Bitmap错误：" + ex.Message);
                // Returning null lets LoadAnimationFrames drop just this frame and LoadFromBytes
                // return null for a single frame.
                return null;
            }
        }

        /// <summary>
        /// 检查是否为动画WebP
        /// </summary>
        public bool IsAnimated => animationFrames?.Count > 1;

        /// <summary>
        /// 获取帧数量
        /// </summary>
        public int FrameCount => animationFrames?.Count ?? 0;

        /// <summary>
        /// 获取指定帧的Bitmap
        /// </summary>
        /// <param name="index">帧索引</param>
        /// <returns>Bitmap对象</returns>
        public Bitmap GetFrame(int index)
        {
            // An out-of-range index, or a call after Dispose, gives null. A returned bitmap still
            // belongs to the wrapper and is disposed with it.
            if (animationFrames == null || index < 0 || index >= animationFrames.Count)
                return null;

            return animationFrames[index];
        }

        /// <summary>
        /// 获取帧延时
        /// </summary>
        /// <param name="index">帧索引</param>
        /// <returns>延时（毫秒）</returns>
        public int GetFrameDelay(int index)
        {
            // Out of range or after Dispose, the 100 ms default is returned, the same as for a
            // frame without a usable delay.
            if (frameDelays == null || index < 0 || index >= frameDelays.Count)
                return 100; // 默认100ms

            return frameDelays[index];
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// 受保护的释放方法
        /// </summary>
        /// <param name="disposing">是否手动释放</param>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // 释放托管资源
                    if (animationFrames != null)
                    {
                        foreach (var frame in animationFrames)
                        {
                            // This also disposes the first frame that LoadFromBytes handed out for
                            // a multi-frame image.
                            frame?.Dispose();
                        }
                        animationFrames.Clear();
                        animationFrames = null;
                    }

                    frameDelays?.Clear();
                    frameDelays = null;
                }
                // Set even when disposing is false, so a later Dispose(true) would skip releasing
                // the frames.
                disposed = true;
            }
        }
    }
}
