/*
 * Main form that plays a WebP loading animation and offers a button that opens the WebView update
 * form. On load it reads the animation file and shows the first decoded frame. If the file has
 * more than one frame, it starts a timer that cycles frames into the picture box and shows the
 * index in label1. The button builds a cloud client, a WebView service and a form, starts an
 * update check two seconds later, and hides this form.
 */
using CloudComputer.Common.Log;
using selrivia.CloudCpmputerN.CloudSDK;
using selrivia.CloudCpmputerN.Common;
using selrivia.CloudCpmputerN.Common.Log;
using selrivia.CloudCpmputerN.Services;
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace selrivia.CloudCpmputerN
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Index of the frame on screen. It starts at 0 because the first frame is shown at load,
        /// and only the animation timer advances it.
        /// </summary>
        private int currentFrame;

        public Form1()
        {
            InitializeComponent();
            this.Load += Form1_Load;

            // 添加测试更新按钮
            Button btnWebView = new Button();
            btnWebView.Text = "测试更新";
            btnWebView.Location = new System.Drawing.Point(20, 20);
            btnWebView.Size = new System.Drawing.Size(100, 30);
            btnWebView.Click += btnWebView_Click;
            // The button is created in code rather than in the designer, at the top-left of the
            // form.
            this.Controls.Add(btnWebView);
        }

        private void Form1_Load(object? sender, EventArgs e)
        {
            string filePath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources/loading_animation.webp");
            LoadWebPAnimation(filePath); // 实际路径
        }

        private void LoadWebPAnimation(string filePath)
        {
            try
            {
                var webpWrapper = new WebPWrapper();
                // 从文件加载动画字节
                byte[] animationBytes = System.IO.File.ReadAllBytes(filePath);
                var firstFrameBitmap = webpWrapper.LoadFromBytes(animationBytes);
                // Writes the decoded first frame out as a PNG in the same Resources folder, only
                // when decoding returned a bitmap.
                firstFrameBitmap?.SavePng(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources/first.png"));

                if (firstFrameBitmap != null)
                {
                    var animationPicturex = firstFrameBitmap;
                    animationPictureBox.Image = animationPicturex;
                    
                    if (webpWrapper.IsAnimated && webpWrapper.FrameCount > 1)
                    {
                        // 创建并配置计时器
                        System.Windows.Forms.Timer animationTimer = new System.Windows.Forms.Timer();

                        // 设置10fps（100ms间隔）
                        animationTimer.Interval = 100;
                        // A WinForms timer raises Tick on the UI thread, so the picture box and
                        // label can be set directly. With FrameCount 3, ticks move currentFrame to
                        // 1, then 2, then 3 wraps to 0, and label1 reads 1/3, 2/3, 0/3.
                        animationTimer.Tick += (s, e) =>
                        {
                            try
                            {
                                if (webpWrapper != null && webpWrapper.FrameCount > 0)
                                {
                                    currentFrame++;
                                    if (currentFrame >= webpWrapper.FrameCount)
                                    {
                                        currentFrame = 0;
                                    }

                                    Bitmap frame = webpWrapper.GetFrame(currentFrame);
                                    // A null frame leaves the previous image on screen until the
                                    // next tick.
                                    if (frame != null)
                                    {
                                        animationPictureBox.Image = frame;
                                    }

                                    label1.Text = $"{currentFrame}/{webpWrapper.FrameCount}";
                                }
                            }
                            catch (Exception ex)
                            {
                                MessageBox.Show("Animation timer error: " + ex.Message);
                            }
                        };

                        // 启动动画
                        animationTimer.Start();
                    }
                }
            }
            catch (Exception ex)
            {
                // A missing or undecodable file lands here; the form still opens with the designer
                // image and no timer.
                LoggerFactory.GetDefaultLogger().LogError("Form1 动画加载失败: " + ex.Message);
            }
        }

        private void btnWebView_Click(object? sender, EventArgs e)
        {
            ILogger logger = LoggerFactory.GetDefaultLogger();

            // 创建云端连接
            var cloudConnection = new CloudStreamClient(null);

            // 创建 WebView 服务
            var webViewService = new WebViewService(logger, cloudConnection);

            // 创建并显示窗体
            var webViewForm = new WebViewForm(logger, webViewService);
            webViewForm.Show();

            // 自动触发更新检查（延迟 2 秒让窗体完全加载）
            Task.Run(async () =>
            {
                await Task.Delay(2000);
                // Task.Run puts the delay and the update check on a thread-pool thread, not on the
                // UI thread.
                await webViewForm.CheckForUpdatesAsync();
            });

            this.Hide();
        }

    }
}
