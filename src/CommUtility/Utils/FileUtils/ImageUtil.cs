/*
 * Loads one image from a file and makes thumbnails of it, either at a given pixel size or scaled
 * by a fraction of the original size, returning them or saving them as JPEG. All four methods read
 * the same Source, so it must stay undisposed while they are used; returned images belong to the
 * caller, while the save methods dispose theirs.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;

namespace CommUtility.Utils.FileUtils
{
    public class ImageUtil
    {
        /// <summary>
        /// 原始图片对象
        /// </summary>
        public Image Source { get; set; }

        /// <summary>
        /// 缩略图构造函数
        /// </summary>
        /// <param name="ImageFileName">需要缩放的图片文件路径</param>
        public ImageUtil(string ImageFileName)
        {
            Source = Image.FromFile(ImageFileName);
        }

        /// <summary>
        /// 缩略图回调函数
        /// </summary>
        /// <returns>始终返回false</returns>
        public bool ThumbnailCallback()
        {
            // GetThumbnailImage requires an abort callback; this one always answers false, meaning
            // do not abort.
            return false;
        }

        /// <summary>
        ///  获取指定大小的缩略图
        /// </summary>
        /// <param name="width">缩略图宽度</param>
        /// <param name="height">缩略图高度</param>
        /// <returns>返回缩略图对象</returns>
        public Image GetReducedImage(int width, int height)
        {
            Image.GetThumbnailImageAbort callFun =
                new Image.GetThumbnailImageAbort(ThumbnailCallback);
            // The given width and height are used as is, so the aspect ratio is not kept unless
            // the caller matches it.
            return Source.GetThumbnailImage(width, height, callFun, IntPtr.Zero);

        }

        /// <summary>
        /// 保存缩略图
        /// </summary>
        /// <param name="width">缩略图宽度</param>
        /// <param name="height">缩略图高度</param>
        /// <param name="targetFilePath">缩略图保存路径</param>
        public void SaveReducedImage(int width, int height, string targetFilePath)
        {
            // The extension is swapped for .jpg, e.g. out/a.png becomes out/a.jpg; a path with no
            // dot makes LastIndexOf return -1 and Substring throw.
            targetFilePath = targetFilePath.Substring(0, targetFilePath.LastIndexOf("."))+".jpg";
            Image.GetThumbnailImageAbort callFun =
                new Image.GetThumbnailImageAbort(ThumbnailCallback);
            Image img = Source.GetThumbnailImage(width, height, callFun, IntPtr.Zero);
            img.Save(targetFilePath, ImageFormat.Jpeg);
            img.Dispose();
        }

        /// <summary>
        /// 按照压缩的百分比，获取缩略图
        /// </summary>
        /// <param name="percent">压缩百分比</param>
        /// <returns>返回缩略图对象</returns>
        public Image GetReducedImage(double percent)
        {
            int width = 0;
            int height = 0;
            Image.GetThumbnailImageAbort callFun =
                new Image.GetThumbnailImageAbort(ThumbnailCallback);
            // percent is a fraction: 0.5 on 800 by 600 gives 400 by 300; Convert.ToInt32 rounds
            // half to even, so 0.25 of 250 gives 62.
            width = Convert.ToInt32(Source.Width * percent);
            height = Convert.ToInt32(Source.Height * percent);
            return Source.GetThumbnailImage(width, height, callFun, IntPtr.Zero);

        }

        /// <summary>
        /// 按照压缩的百分比来保存图片
        /// </summary>
        /// <param name="percent">压缩百分比</param>
        /// <param name="targetFilePath">缩略图保存路径</param>
        public void SaveReducedImage(double percent, string targetFilePath)
        {
            // Same .jpg renaming as the size-based save.
            targetFilePath = targetFilePath.Substring(0, targetFilePath.LastIndexOf(".")) + ".jpg";
            int width = 0;
            int height = 0;
            Image.GetThumbnailImageAbort callFun =
                new Image.GetThumbnailImageAbort(ThumbnailCallback);
            width = Convert.ToInt32(Source.Width * percent);
            height = Convert.ToInt32(Source.Height * percent);
            Image img = Source.GetThumbnailImage(width, height, callFun, IntPtr.Zero);
            img.Save(targetFilePath, ImageFormat.Jpeg);
            img.Dispose();
        }
    }
}
