/*
 * Static geometry helpers that rotate points and rectangles by an angle given in degrees.
 * GetOffset finds where an image of the given size sits inside the canvas that holds it rotated.
 * GetFillExtend returns the axis-aligned bounds of a rectangle rotated about its start corner.
 */
using System;
using System.Linq;
using System.Drawing;

namespace DorveTia.IO.Converter
{
    public class IndoorGpsConverter
    {
        public static Point GetOffset(int indoor_width,int indoor_height,double indoor_angle)
        {
            double radians = (indoor_angle * Math.PI) / 180;
            double cosine = Math.Cos(radians);
            double sine = Math.Sin(radians);

            int width = indoor_width;
            int height = indoor_height;
            //rotate picture and suround by the blank
            int nw = (int)(Math.Max(Math.Abs(width * cosine - height * sine), Math.Abs(width * cosine + height * sine)));
            int nh = (int)(Math.Max(Math.Abs(width * sine - height * cosine), Math.Abs(width * sine + height * cosine)));
            // Half the growth on each axis is the blank margin, which is negative where the box
            // shrinks, e.g. 100×50 at 90° gives (-25, 25).
            Point blank = new Point((nw - width) / 2, (nh - height) / 2);//blank area

            Rectangle rec = new Rectangle(blank.X, blank.Y, width, height);//picture action area

            Point p = new Point(rec.X + rec.Width / 2, rec.Y + rec.Height / 2);//central point of the picture
            Point offsetX = new Point(0, 0);

            // The canvas origin, rotated about the image centre, shifts the margin; at 0° the
            // origin stays put and the result is the margin itself.
            PointRotate(p, ref offsetX, radians);
            blank.X =offsetX.X + blank.X;
            blank.Y = offsetX.Y + blank.Y;
            return blank;
        }
        private static  void PointRotate(Point center, ref Point p1, double angle)
        {
            // Rotates p1 about center by angle radians, then truncates each coordinate toward
            // zero.
            double rx = (p1.X - center.X) * Math.Cos(angle) + (p1.Y - center.Y) * Math.Sin(angle) + center.X;
            double ry = -(p1.X - center.X) * Math.Sin(angle) + (p1.Y - center.Y) * Math.Cos(angle) + center.Y;
            p1.X = (int)rx;
            p1.Y = (int)ry;
        }

        
        //线段n次旋转后的坐标
        public static void Rotate(double rx0, double ry0, double x, double y, double degrees,out double resultx,out double resulty)
        {
            double radian = Math.PI * degrees / 180;
            // Positive degrees turn clockwise in a y-up frame, e.g. (1, 0) rotated about the
            // origin by 90 gives about (0, -1).
            resultx = (x - rx0) * Math.Cos(radian) + (y - ry0) * Math.Sin(radian) + rx0;
            resulty = -1 * (x - rx0) * Math.Sin(radian) + (y - ry0) * Math.Cos(radian) + ry0;

        }
        //获取一个长方形的最大最小坐标
        public static void GetFillExtend(double startLon, double startLat, double endLon, double endLat, double a, out double resultStartLon, out double resultStartLat, out double resultEndLon, out double resultEndLat)
        {
            double x1 = startLon;
            double y1 = startLat;
            double x2 = endLon;
            double y2 = startLat;
            double x3 = endLon;
            double y3 = endLat;
            double x4 = startLon;
            double y4 = endLat;
            double nx1, ny1, nx2, ny2, nx3, ny3;
            // The other three corners turn about the fixed start corner, and min and max give the
            // bounds, e.g. (0,0)-(2,1) at 90 gives about (0,-2)-(1,0).
            Rotate(x1, y1, x2, y2, a, out nx1, out ny1);
            Rotate(x1, y1, x3, y3, a, out nx2, out ny2);
            Rotate(x1, y1, x4, y4, a, out nx3, out ny3);
            resultStartLon = min(x1, nx1, nx2, nx3);
            resultStartLat = min(y1, ny1, ny2, ny3);
            resultEndLon = max(x1, nx1, nx2, nx3);
            resultEndLat = max(y1, ny1, ny2, ny3);

        }
        private static double min(double x1, double x2, double x3, double x4)
        {
            double result = x1;
            if (x2 < result) result = x2;
            if (x3 < result) result = x3;
            if (x4 < result) result = x4;
            return result;
        }
        private static double max(double x1, double x2, double x3, double x4)
        {
            double result = x1;
            if (x2 > result) result = x2;
            if (x3 > result) result = x3;
            if (x4 > result) result = x4;
            return result;
        }
    }
}
