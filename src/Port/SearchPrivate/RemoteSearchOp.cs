/*
 * Runs the search on the server. It POSTs a search request for the content or team with the filter
 * pattern, and turns each page of returned content into a RemoteSearchOutput for the output queue.
 * It follows the ctx continuation value until none comes back. Any failure is logged and ends the
 * search, and the op reports Finished either way.
 */
using SimpleJSON;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using Port.Exp;
using Port.SearchPrivate;
using Port.Strings;
using Port.Worker;

namespace Port.SearchPrivate
{
  /// <summary>
  /// RemoteSearchOp runs remote (server side) content search operation.
  /// It is a Worker Input class.
  /// </summary>

  internal class RemoteSearchOp : SearchOp
  {
    public RemoteSearchOp(
      Api api,
      Shared shared,
      SearchOpts opts,
      Action<SearchResultsArgs> resultFn
    ) : base(shared, opts, resultFn)
    {
      // The JWT is read once here and sent as a cookie on every page request.
      Jwt = api.connection.jwt;
    }

    private readonly string Jwt;

    public override Running Run(Worker.Input.RunArgs args)
    {
      try
      {
        // This was implemented like ServerLogic.GetObjectList().

        bool loop = true;
        JSONNode ctx = null;
        // Caps paging at 256 requests even if the server keeps returning ctx.
        const int loopLimit = 256;
        for (int iterations = 0; loop && iterations < loopLimit; ++iterations)
        {
          loop = false;
          string id = opts.content;
          if (string.IsNullOrEmpty(id))
          {
            // Without a content id, the team id is used after ReplaceType.
            id = Exp.Id.ReplaceType(opts.team, "tf");
          }
          string url = HttpLogic.Server + "content/" + id + "/search" + "?name_has=" + Uri.EscapeDataString(opts.filter.pattern ?? string.Empty);
          HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, url);
          request.Headers.Add("Cookie", Strings.Security.CookieJwt + "=" + Jwt);
          // Only follow-up pages carry a body: the ctx from the previous response, sent back as
          // JSON.
          if (ctx != null)
          {
            request.Content = new StringContent(ctx.ToJSON(0), Encoding.UTF8, "application/json");
            ctx = null;
          }

          // Blocks this worker thread until the response arrives.
          HttpResponseMessage response = HttpLogic.GetClient().SendAsync(request).Result;
          if (response == null || !response.IsSuccessStatusCode)
          {
            throw new Exception("HTTP " + response.StatusCode.ToString());
          }
          JSONNode swag = JSON.Parse(response.Content.ReadAsStringAsync().Result);
          List<ContentUpdate> cus = ContentIo.ReadArray(swag["content"]);
          if (cus != null && cus.Count > 0)
          {
            // Each page becomes its own output, so results reach the caller page by page.
            RemoteSearchOutput rso = new RemoteSearchOutput(ct, resultFn);
            foreach(var cu in cus)
            {
              rso.AddContentUpdate(cu);
            }
            // The whole list is added at once, so no need to flush
            args.output.Push(rso);
          }

          // Handle Pagination
          ctx = swag["ctx"];
          // A ctx value in the response means more pages; without one the loop ends.
          if (ctx != null)
          {
            loop = true;
          }
        }
      }
      catch (Exception ex)
      {
        Api.Logger.LogError("RemoteSearchOp error="+ex.Message);
      }

      return Running.Finished;
    }
  }
}
