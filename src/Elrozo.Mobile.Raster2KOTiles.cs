using OSGeo.GDAL;
using OSGeo.OGR;
using OSGeo.OSR;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Drawing.Imaging;

namespace Raster2KOTiles
{
    /// <summary>
    /// 当前方法处理进度提示代理
    /// </summary>
    /// <param name="sum">总任务数</param>
    /// <param name="current">当前完成数量</param>
    public delegate void ProgressReport(int sum, int current);

    /// <summary>
    /// 设置生成数据包的名称，作为临时数据包和生成数据包的文件名，如A.zip，A.zip.temp
    /// </summary>
    /// <param name="fileName">保存时的文件名称，如A.zip</param>
    public delegate void SetCutFileName(string fileName);

    /// <summary>
    /// 切割时间统计
    /// 不包括输出数据包
    /// 只统计总切割时间
    /// </summary>
    /// <param name="dt">开始切割时的时间</param>
    /// <param name="cutTime">当前切割时间，为毫秒</param>
    public delegate void CutDown(DateTime dt,double cutTime);

    /// <summary>
    /// 切割时的报告
    /// </summary>
    /// <param name="cutCount">已经切割的个数</param>
    /// <param name="allCount">总切割的个数</param>
    public delegate void CutReport(int cutCount,int allCount);

    /// <summary>
    /// 生成切片的时候，如果切片的名称相同，是否保存存在的切片
    /// </summary>
    public enum EnumSaveType { Level,Resolution}

    /// <summary>
    /// Takes the list of tiles and hands back the list to keep, so the result may differ in length
    /// from the input. The shown code sets no rule on whether the input list itself is changed or a
    /// new one is returned.
    /// </summary>
    public delegate List<TileInfo> CompareTileInfo(List<TileInfo> tileInfos);
}
