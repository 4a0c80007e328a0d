/*
 * Collects tiles from any number of reader threads in a locked queue and writes them on one
 * background thread inside a single SQLite transaction. DoWorkLevel or BestDoWork picks the insert
 * statement and starts that thread, and Conn and TileCount must be set before either is called.
 * The writer counts every dequeued tile. Once the count reaches TileCount, it builds the optional
 * index, commits, closes the connection, and raises Report and then Done. Stop can come from any
 * thread. It disposes the open transaction and closes the connection, and the writer then leaves
 * without raising Done.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Threading;

namespace Raster2KOTiles
{
    /// <summary>
    /// 在自己的线程中把各读取线程交来的瓦片写入数据库
    /// </summary>
    class WriteDatabase
    {
        /// <summary>
        /// Guards queue, stopped, trans and every use of Conn, and is also the monitor that the
        /// writer waits on.
        /// </summary>
        private readonly object sync = new object();

        private readonly Queue<TileInfo> queue = new Queue<TileInfo>();

        /// <summary>
        /// Set by Stop or after the final commit. Once it is true, the writer returns and Stop does
        /// nothing.
        /// </summary>
        private bool stopped = false;

        /// <summary>
        /// The one transaction that holds every insert. The writer thread creates it and Stop may
        /// dispose it.
        /// </summary>
        private SQLiteTransaction trans = null;

        /// <summary>
        /// 输出文件的连接，交来时是关闭的
        /// </summary>
        public SQLiteConnection Conn { get; set; }

        /// <summary>
        /// 要等待的瓦片总数
        /// </summary>
        public int TileCount { get; set; }

        /// <summary>
        /// 所有瓦片写入、提交并关闭连接后触发一次
        /// </summary>
        public event EventHandler Done;

        public event ProgressReport Report;

        /// <summary>
        /// 加入读取完成的瓦片，可由多个线程同时调用，也可在开始写入之前调用
        /// </summary>
        public void InsertDataRange(TileInfo[] tiles)
        {
            lock (sync)
            {
                foreach (var tile in tiles) queue.Enqueue(tile);
                // Wakes the waiting writer. A pulse sent before the writer starts is harmless,
                // because the writer checks queue.Count before it waits.
                Monitor.PulseAll(sync);
            }
        }

        /// <summary>
        /// 按级别、行列写入 Template 的 tiles 表，最后建立索引
        /// </summary>
        public void DoWorkLevel()
        {
            Start("insert into tiles (zoom_level,tile_column,tile_row,tile_data) values(@zoom_level,@tile_column,@tile_row,@tile_data)",
                "CREATE INDEX tiles_index ON tiles (zoom_level,tile_column,tile_row);");
        }

        /// <summary>
        /// 连同分辨率和范围写入 model 的 tiles 表
        /// </summary>
        public void BestDoWork()
        {
            Start("insert into tiles (zoom_level,tile_column,tile_row,resolution,xmin,ymin,xmax,ymax,tile_data) values(@zoom_level,@tile_column,@tile_row,@resolution,@xmin,@ymin,@xmax,@ymax,@tile_data)", null);
        }

        /// <summary>
        /// 停止写入并关闭连接，不触发 Done
        /// </summary>
        public void Stop()
        {
            lock (sync)
            {
                // A second Stop, or a Stop after the final commit (which also sets stopped),
                // returns here and leaves the connection alone.
                if (stopped) return;
                stopped = true;
                Monitor.PulseAll(sync);
                // Disposing the uncommitted transaction rolls back the rows inserted so far.
                if (trans != null) trans.Dispose();
                Conn.Close();
            }
        }

        private void Start(string insertSql, string indexSql)
        {
            Thread thread = new Thread(() => Write(insertSql, indexSql));
            thread.IsBackground = true;
            thread.Name = "写入数据库线程";
            thread.Start();
        }

        private void Write(string insertSql, string indexSql)
        {
            SQLiteCommand command;
            int count = 0;
            lock (sync)
            {
                // Stop may have run before this thread got the lock, and then the connection is
                // never opened.
                if (stopped) return;
                Conn.Open();
                trans = Conn.BeginTransaction();
                command = new SQLiteCommand(insertSql, Conn);
            }
            while (true)
            {
                // Waits only while the queue is empty, tiles are still due and no Stop has come.
                // Monitor.Wait releases sync, so producers and Stop can get in meanwhile.
                lock (sync)
                {
                    while (queue.Count == 0 && count < TileCount && !stopped) Monitor.Wait(sync);
                    // Returns even if tiles remain queued, and leaves alone the connection that
                    // Stop has closed.
                    if (stopped) return;
                    while (queue.Count > 0)
                    {
                        TileInfo tile = queue.Dequeue();
                        // Every dequeued tile counts toward TileCount, even one without Data, so
                        // skipped tiles still let the writer finish.
                        count++;
                        if (tile.Data == null) continue;
                        command.Parameters.Clear();
                        command.Parameters.AddWithValue("@zoom_level", tile.Level);
                        command.Parameters.AddWithValue("@tile_column", tile.Column);
                        command.Parameters.AddWithValue("@tile_row", tile.Row);
                        command.Parameters.AddWithValue("@resolution", tile.Resolution);
                        // Bound is read for every tile in both modes, so it must never be null.
                        command.Parameters.AddWithValue("@xmin", tile.Bound.XMin);
                        command.Parameters.AddWithValue("@ymin", tile.Bound.YMin);
                        command.Parameters.AddWithValue("@xmax", tile.Bound.XMax);
                        command.Parameters.AddWithValue("@ymax", tile.Bound.YMax);
                        command.Parameters.Add("@tile_data", DbType.Binary).Value = tile.Data;
                        command.ExecuteNonQuery();
                        // 写入后释放图片数据，内存不随瓦片数增长
                        tile.Data = null;
                    }
                    // With TileCount 100, the 100th dequeued tile leads here. With TileCount 0,
                    // the wait is skipped and an empty transaction is committed on the first pass.
                    if (count >= TileCount)
                    {
                        // The index is built inside the same transaction, after all rows, and is
                        // committed together with them.
                        if (indexSql != null) new SQLiteCommand(indexSql, Conn, trans).ExecuteNonQuery();
                        trans.Commit();
                        command.Dispose();
                        Conn.Close();
                        stopped = true;
                    }
                }
                // Raised once per drained batch, outside the lock and on this background thread,
                // so handlers can call InsertDataRange or Stop without blocking on sync.
                Report?.Invoke(TileCount, count);
                if (count >= TileCount)
                {
                    // Done is raised only here and never after Stop.
                    Done?.Invoke(this, EventArgs.Empty);
                    return;
                }
            }
        }
    }
}
