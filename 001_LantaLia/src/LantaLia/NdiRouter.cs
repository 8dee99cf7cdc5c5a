/*
 * Keeps named NDI routers and per-source thumbnail workers. CreateRoute, RouteSource and
 * DeleteRoute manage a dictionary of NewTek.NDI.Router objects keyed by route name. GetThumbnails
 * hands out disposable ThumbnailReceiver handles; all handles for one source share a single
 * ThumbnailGenerator, which runs an external worker process and turns the JSON lines on its stderr
 * into thumbnail or stats callbacks. Disposing the last handle for a source kills that worker, and
 * Shutdown disposes every router and generator at once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using NewTek;
using NewTek.NDI;
using WN_Common;

namespace LantaLia
{
  public class NdiRouter
  {
    /// <summary>
    /// Handle returned by GetThumbnails; disposing it unregisters it from the router, which stops
    /// the shared generator once no handles remain for the source.
    /// </summary>
    public class ThumbnailReceiver : IDisposable
    {
      public string Source { get; private set; }
      public Action<Thumbnail> OnThumbnail { get; private set; }
      public Action<Stats> OnStats { get; private set; }

      private NdiRouter router;

      public class Thumbnail
      {
        public string image;
        public string source;
      }

      public class Stats
      {
        public int width;
        public int height;
        public double fps;
        public string source;
      }

      internal ThumbnailReceiver(NdiRouter router, string source, Action<Thumbnail> onThumbnail, Action<Stats> onStats)
      {
        this.router = router;
        Source = source;
        OnThumbnail = onThumbnail;
        OnStats = onStats;
      }

      #region IDisposable Support
      private bool disposedValue = false;

      /// <summary>
      /// Only an explicit Dispose unregisters; disposedValue makes a second call do nothing.
      /// </summary>
      protected virtual void Dispose(bool disposing)
      {
        if (!disposedValue)
        {
          if (disposing)
          {
            router.RemoveThumbnailReceiver(this);
          }

          disposedValue = true;
        }
      }

      public void Dispose()
      {
        Dispose(true);
        GC.SuppressFinalize(this);
      }
      #endregion
    }

    /// <summary>
    /// Keyed by the full name given to CreateRoute, including the first character that the NDI
    /// router name drops.
    /// </summary>
    private Dictionary<string, NewTek.NDI.Router> routers = new Dictionary<string, NewTek.NDI.Router>();
    /// <summary>
    /// At most one generator per source name; RouteSource, GetThumbnails and
    /// RemoveThumbnailReceiver lock this dictionary while using it.
    /// </summary>
    private Dictionary<string, ThumbnailGenerator> thumbnailGenerators = new Dictionary<string, ThumbnailGenerator>();

    public NdiRouter()
    {
      // Initialization is skipped on macOS; elsewhere a failed initialize ends the process with
      // exit code 1.
      if (Utils.RunningPlatform != Utils.Platform.MACOS && !NDIlib.initialize())
      {
        FenlerioDaemon.Logger.Error("Failed to initialize NDI. Exiting");
        System.Environment.Exit(1);
      }
    }

    public void Shutdown()
    {
      // Receivers still held by callers are not disposed; their later Dispose finds no generator
      // and does nothing.
      foreach (var router in routers.Values)
        router.Dispose();
      routers.Clear();

      foreach (var thumbnailGenerator in thumbnailGenerators.Values)
        thumbnailGenerator.Dispose();
      thumbnailGenerators.Clear();
    }

    public void CreateRoute(string name)
    {
      if (!routers.ContainsKey(name))
      {
        // The first character is cut off, so "/cam1" gives an NDI router named "cam1"; an empty
        // name throws here, and a name already present is ignored.
        var router = new NewTek.NDI.Router(name.Substring(1), null);
        routers.Add(name, router);
      }
    }

    public string RouteSource(string source, string route)
    {
      if (routers.ContainsKey(route))
      {
        var router = routers[route];
        // When the route already carries a different non-empty source, the generator for its
        // current source is restarted before switching.
        if (source != null && router.SelectedSource.Name != "" && router.SelectedSource.Name != source)
          lock (thumbnailGenerators)
            if (thumbnailGenerators.TryGetValue(router.SourceName, out var tg))
              tg.Restart();

        // A null source selects an empty Source, clearing the route; the return value is the
        // router's source name afterwards, or null for an unknown route.
        router.SelectedSource = source == null ? new NewTek.NDI.Source() : new NewTek.NDI.Source(source);
        return router.SourceName;
      }

      return null;
    }

    public void DeleteRoute(string name)
    {
      if (routers.ContainsKey(name))
      {
        routers[name].Dispose();
        routers.Remove(name);
      }
    }

    public ThumbnailReceiver GetThumbnails(string source, int thumbnailRefreshInterval, Action<ThumbnailReceiver.Thumbnail> onThumbnail, Action<ThumbnailReceiver.Stats> onStats)
    {
      var receiver = new ThumbnailReceiver(this, source, onThumbnail, onStats);

      lock (thumbnailGenerators)
      {
        // The refresh interval only takes effect when a new generator is created; later receivers
        // share the existing worker's interval.
        if (thumbnailGenerators.TryGetValue(source, out var tg))
          tg.Add(receiver);
        else
        {
          tg = new ThumbnailGenerator(source, receiver, thumbnailRefreshInterval);
          thumbnailGenerators.Add(source, tg);
        }
      }

      return receiver;
    }

    internal void RemoveThumbnailReceiver(ThumbnailReceiver thumbnailReceiver)
    {
      lock (thumbnailGenerators)
      {
        // Remove returns true when the last receiver left, so the generator is then disposed and
        // dropped.
        if (thumbnailGenerators.TryGetValue(thumbnailReceiver.Source, out var tg))
          if (tg.Remove(thumbnailReceiver))
          {
            // No more receivers for this source => free the thumbnail generator
            tg.Dispose();
            thumbnailGenerators.Remove(thumbnailReceiver.Source);
          }
      }
    }

    #region Thumbnail Generator

    /// <summary>
    /// Owns one worker process and one stderr reader thread for a source, relaunching the worker
    /// whenever it exits until disposed.
    /// </summary>
    private class ThumbnailGenerator : IDisposable
    {
      /// <summary>
      /// Only receivers[0] gets callbacks; the rest wait until earlier ones are removed.
      /// </summary>
      private List<ThumbnailReceiver> receivers;

      public ThumbnailGenerator(string source, ThumbnailReceiver thumbnailReceiver, int thumbnailRefreshInterval)
      {
        this.receivers = new List<ThumbnailReceiver>() { thumbnailReceiver };
        Start(source, thumbnailRefreshInterval);
      }

      Process worker;
      Thread readerThread;

      private void Start(string source, int thumbnailRefreshInterval)
      {
        worker = NdiCloudApp.CreateProcess(NdiCloudApp.workerName, $"--tx --mode thumb-stats --ndi-source {QuoteArgument(source)} --thumbnail-refresh-interval {thumbnailRefreshInterval}");
        worker.EnableRaisingEvents = true;
        // Relaunching from Exited keeps a worker alive across crashes and Restart; each relaunch
        // goes through Start and so gets a new reader thread.
        worker.Exited += (sender, e) =>
        {
          lock (this)
            if (!disposedValue)
              Start(source, thumbnailRefreshInterval);
        };
        worker.Start();
        // The reader keeps its own worker, which Restart may replace or clear while it runs.
        var process = worker;
        readerThread = new Thread(() =>
          {
            while (!disposedValue)
            {
              // A null line means stderr closed, which ends this thread; the relaunched worker has
              // its own reader.
              var line = process.StandardError.ReadLine();
              if (line == null)
                break;

              try
              {
                // A trailing comma is stripped so each line parses alone, e.g. {"width":1920},
                // becomes {"width":1920}.
                var json = JObject.Parse(line.EndsWith(",") ? line.Substring(0, line.Length - 1) : line);
                // Lines with an image field become thumbnails; any other line must carry realFps,
                // width and height, and a missing field or bad JSON throws and the line is
                // skipped.
                if (json.TryGetValue("image", out var jimage))
                  // NOTE: Only send to the first receiver
                  lock (receivers)
                    receivers[0].OnThumbnail(new ThumbnailReceiver.Thumbnail()
                    {
                      image = jimage.Value<string>(),
                      source = source
                    });
                else
                  lock (receivers)
                    receivers[0].OnStats(new ThumbnailReceiver.Stats()
                    {
                      fps = json["realFps"].Value<double>(),
                      width = json["width"].Value<int>(),
                      height = json["height"].Value<int>(),
                      source = source
                    });
              }
              catch
              {
              }
            }
          });
        readerThread.Start();
      }

      /// <summary>
      /// Wraps value in double quotes using the usual Windows argument escaping: backslashes before
      /// a quote become 2n+1 plus the quote, trailing ones are doubled, others stay. Example: a\"b
      /// gives "a\\\"b" and c:\dir\ gives "c:\dir\\".
      /// </summary>
      private static string QuoteArgument(string value)
      {
        var sb = new StringBuilder("\"");
        int backslashes = 0;
        foreach (var c in value)
        {
          if (c == '\\')
          {
            backslashes++;
            continue;
          }
          if (c == '"')
          {
            sb.Append('\\', backslashes * 2 + 1);
            sb.Append('"');
          }
          else
          {
            sb.Append('\\', backslashes);
            sb.Append(c);
          }
          backslashes = 0;
        }
        sb.Append('\\', backslashes * 2);
        sb.Append('"');
        return sb.ToString();
      }

      internal void Add(ThumbnailReceiver thumbnailReceiver)
      {
        lock (receivers)
          receivers.Add(thumbnailReceiver);
      }

      internal bool Remove(ThumbnailReceiver thumbnailReceiver)
      {
        lock (receivers)
        {
          // Removing a receiver not in the list leaves the count unchanged.
          receivers.Remove(thumbnailReceiver);
          // If the list is empty then this is a good moment to dispose the object
          return receivers.Count == 0;
        }
      }

      #region IDisposable Support
      private bool disposedValue = false;

      protected virtual void Dispose(bool disposing)
      {
        // Under the Exited handler's lock, so a worker it is relaunching is the one killed here.
        lock (this)
        if (!disposedValue)
        {
          // Set before Kill so the Exited handler and the reader loop both see disposal and stop
          // instead of relaunching.
          disposedValue = true;
          if (disposing)
          {
            if (worker != null)
            {
              try
              {
                worker.Kill();
              }
              catch { }
              worker = null;
            }

            if (readerThread != null)
            {
              try
              {
                // Waits at most two seconds for the reader; failures from Kill or Join are
                // ignored.
                readerThread.Join(2000);
              }
              catch { }
              readerThread = null;
            }
          }
        }
      }

      public void Dispose()
      {
        Dispose(true);
        GC.SuppressFinalize(this);
      }
      #endregion

      /// <summary>
      /// Kills the current worker so the Exited handler starts a fresh one; returns at once when no
      /// worker is set, e.g. during a relaunch.
      /// </summary>
      internal void Restart()
      {
        var worker = this.worker;
        this.worker = null;

        if (worker == null)
          return;
        worker.EnableRaisingEvents = true;
        worker.Kill();
      }
    }
    #endregion
  }
}
