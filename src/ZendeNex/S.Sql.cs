/*
 * Client for a server script that stores, reads, deletes and checks records addressed by a
 * partition key and a row key. Every call first waits on BrowserUser.WaitSessionLockAw. It then
 * posts a form built by Files.Data, holding a transact verb, the keys, BrowserUser.Password and
 * the debug setting, and hands the outcome to the caller's Await through Commit. Calls that accept
 * a url fall back to sql.transact.php under the application path when none is given. Reads record
 * the server's lastCache counter in shared state, and DataChangedAw compares a fresh counter
 * against it to tell whether the data has moved on. Failures are handled per call: stores throw
 * through ThrowAjax, deletes answer false, reads answer null and change checks answer false.
 */
using System;
using System.Collections.Generic;
using System.Html;
using System.Runtime.CompilerServices;
using System.Serialization;
using jQueryApi;

namespace ZendeNex
{
    public static class Sql
    {
        /// <summary>
        /// Resolved once at type initialization from Project.Config.AppPath. It is used when a call
        /// gets no url, and always by RemoveDataAw and DataChangedAw.
        /// </summary>
        private static readonly string TransactUrl = Uri.Join(Project.Config.AppPath, "sql.transact.php");

        /// <summary>
        /// The last lastCache value seen by a successful read in GetTransactAw. Because it starts
        /// at 0, DataChangedAw reports a change for any positive server value until a read has
        /// happened.
        /// </summary>
        static int _lastCache = 0;

        /// <summary>
        /// These extern overloads only add call shapes without the trailing url; such calls reach
        /// the implementation below with url unset, and the ?? fallbacks turn that into
        /// TransactUrl.
        /// </summary>
        [AlternateSignature] 
        public extern static void StoreDataAw(Await awp, string partitionKey, string rowKey, object content);
        
        [AlternateSignature] 
        public extern static void GetDataAw(Await awp, string partitionKey, string rowKey);
        
        /// <summary>
        /// Stores either one value taken out of content or the whole object, depending on rowKey.
        /// </summary>
        public static void StoreDataAw(Await awp, string partitionKey, string rowKey, object content, string url)
        {
            // content must act as a dictionary. With a rowKey, only the value under that key is
            // sent; with a null rowKey, the whole object is sent. Example: content {a: 1, b: 2}
            // with rowKey "a" stores 1.
            var cbd = (Dictionary<string, object>) content;

            if (rowKey != null) content = cbd[rowKey];
            StoreRecordAw(awp, partitionKey, rowKey, content, url);
        } //StoreDataAw

        /// <summary>
        /// Inserts content under partitionKey and rowKey. The value is turned into JSON, then into
        /// Base64 by Encoder.Encode64, and sent as content64. On success the await gets the
        /// server's result field; on a request or JSON parse failure, ThrowAjax reports an Ajax
        /// Load Error that names partitionKey joined with rowKey.
        /// </summary>
        public static void StoreRecordAw(Await awp, string partitionKey, string rowKey, object content, string url)
        {
            // A string here makes LocalExceptions.Error begin its report with "Sql.StoreRecordAw()
            // " instead of a callee name.
            object fnArgs = "Sql.StoreRecordAw";

            // The session-lock step comes before the request step, so the insert is posted only
            // once the lock wait has completed; Commit then passes the outcome on to awp.
            new Await().AddAw(BrowserUser.WaitSessionLockAw)
                       .AddDl(aw =>
                                  jQuery.Ajax(new jQueryAjaxOptions
                                                        {
                                                                Url = url ?? TransactUrl,
                                                                DataType = "json",
                                                                Type = "POST", // url ends in transact. file
                                                                Data = Files.Data(new Dictionary("transact", "insert", 
                                                                                       "partitionKey", partitionKey, 
                                                                                       "rowKey", rowKey,
                                                                                       "password", BrowserUser.Password, 
                                                                                       "debug", Project.Config.Debug, 
                                                                                       "content64", Encoder.Encode64(Json.Stringify(content)))),
                                                                Success = (data, textStatus, request) => aw.Done(((Dictionary) data)["result"]),
                                                                Error = (request, textStatus, error) =>
                                                                            aw.ThrowAjax(LocalExceptions.AjaxLoadError,
                                                                                         Uri.Join(partitionKey, rowKey), request, textStatus, fnArgs)
                                                        })
                         )
                        .Commit(awp);
        } //StoreRecordAw

        /// <summary>
        /// Deletes the record at partitionKey and rowKey on the default endpoint. Success passes on
        /// the server's result field, and any request failure gives false, so callers must check
        /// the value.
        /// </summary>
        public static void RemoveDataAw(Await awp, string partitionKey, string rowKey)
        {
            // The delete is posted only after the session-lock step, and the result reaches awp
            // through Commit.
            new Await().AddAw(BrowserUser.WaitSessionLockAw)
                       .AddDl(aw =>
                                  jQuery.Ajax(new jQueryAjaxOptions
                                                        {
                                                                Url = TransactUrl,
                                                                DataType = "json",
                                                                Type = "POST", // url ends in transact. file
                                                                Data = Files.Data(new Dictionary("transact", "delete", 
                                                                                       "partitionKey", partitionKey, 
                                                                                       "rowKey", rowKey,
                                                                                       "password", BrowserUser.Password, 
                                                                                       "debug", Project.Config.Debug)),  
                                                                Success = (data, b, c) => aw.Done(((Dictionary) data)["result"]),
                                                                // Don't throw an exception on Sql error
                                                                Error = (a, b, c) => aw.Done(false)            
                                                        })
                         )
                        .Commit(awp);
        } //RemoveDataAw
  
        /// <summary>
        /// The same delete as RemoveDataAw, but posted to url when one is given and to TransactUrl
        /// otherwise.
        /// </summary>
        public static void RemoveRecordAw(Await awp, string partitionKey, string rowKey, string url)
        {
            new Await().AddAw(BrowserUser.WaitSessionLockAw)
                       .AddDl(aw =>
                                  jQuery.Ajax(new jQueryAjaxOptions
                                                        {
                                                                Url = url ?? TransactUrl,
                                                                DataType = "json",
                                                                Type = "POST", // url ends in transact. file
                                                                Data = Files.Data(new Dictionary("transact", "delete", 
                                                                                       "partitionKey", partitionKey, 
                                                                                       "rowKey", rowKey,
                                                                                       "password", BrowserUser.Password, 
                                                                                       "debug", Project.Config.Debug)),  
                                                                Success = (data, b, c) => aw.Done(((Dictionary) data)["result"]),
                                                                // Don't throw an exception on Sql error
                                                                Error = (a, b, c) => aw.Done(false)            
                                                        })
                         )
                        .Commit(awp);
        } //RemoveRecordAw

        /// <summary>
        /// Reads one record with the select verb; url can replace the default endpoint.
        /// </summary>
        public static void GetDataAw(Await awp, string partitionKey, string rowKey, string url)
        {
            GetTransactAw(awp, partitionKey, rowKey, url, "select");
        } //GetDataAw

        /// <summary>
        /// Shared read path, where transact names the server operation (select for GetDataAw). The
        /// response should be a JSON object whose content field is itself a JSON string, which is
        /// parsed again before it reaches the await, and whose lastCache field updates the shared
        /// counter.
        /// </summary>
        public static void GetTransactAw(Await awp, string partitionKey, string rowKey, string url, string transact)
        {
            // The lock wait comes before the request, and the nested Await is committed into awp,
            // so the caller receives whatever the request step passes to Done.
            new Await().AddAw(BrowserUser.WaitSessionLockAw)
                       .AddDl(aw =>
                                  jQuery.Ajax(new jQueryAjaxOptions
                                                    {
                                                            Url = url ?? TransactUrl,
                                                            Type = "POST", // url ends in transact. file
                                                            DataType = "json",
                                                            Data = Files.Data(new Dictionary("transact", transact, 
                                                                                   "partitionKey", partitionKey, 
                                                                                   "rowKey", rowKey,
                                                                                   "password", BrowserUser.Password, 
                                                                                   "debug", Project.Config.Debug)),
                                                            Success = (data, textStatus, request) => {
                                                                                                            // Any exception while reading the response, such as
                                                                                                            // content that is not valid JSON, falls through to
                                                                                                            // the null result below.
                                                                                                            try 
                                                                                                                { if (data != null)
                                                                                                                    { Dictionary d = (Dictionary) data;
                                                                                                                      // The counter is stored before content is parsed, so
                                                                                                                      // it changes even when parsing then fails.
                                                                                                                      _lastCache = (int) d["lastCache"];
                                                                                                                      aw.Done(Json.Parse((string) d["content"])); 
                                                                                                                      return;
                                                                                                                    }
                                                                                                                }
                                                                                                            catch {}
                                                                                                            // Reached for an empty response and after any caught
                                                                                                            // exception, so readers get null both for no data
                                                                                                            // and for a reply that could not be read.
                                                                                                            aw.Done(null);
                                                                                                       },
                                                            Error = (request, textStatus, error) => 
                                                                                                    {
                                                                                                        // A request failure is shown with the jQuery status
                                                                                                        // text and error message, and the await still
                                                                                                        // completes with null rather than throwing.
                                                                                                        Inform.Error("Sql.GetDataAw {0}, {1}", textStatus, error.Message);
                                                                                                        aw.Done(null);
                                                                                                    }
                                                    }))
                         .Commit(awp);
        } //GetTransactAw

        /// <summary>
        /// Sends a caller-built set of keys instead of a partition key and row key. keys is changed
        /// in place: it gains a transact entry equal to the verb, which is also sent at the top
        /// level.
        /// </summary>
        public static void GetRawTransactAw(Await awp, Dictionary keys, string url, string transact)
        {
            keys["transact"] = transact;
            
            // As in the other calls, the request is sent only after BrowserUser.WaitSessionLockAw
            // completes.
            new Await().AddAw(BrowserUser.WaitSessionLockAw)
                       .AddDl(aw =>
                                  jQuery.Ajax(new jQueryAjaxOptions
                                                    {
                                                            Url = url ?? TransactUrl,
                                                            Type = "POST", // url ends in transact. file
                                                            DataType = "json",
                                                            Data = Files.Data(new Dictionary("keys", keys,
                                                                                   "transact", transact,
                                                                                   "password", BrowserUser.Password, 
                                                                                   "debug", Project.Config.Debug)),
                                                            Success = (data, textStatus, request) => {
                                                                                                            // content is passed on as received, without the
                                                                                                            // second JSON parse that GetTransactAw applies, and
                                                                                                            // lastCache is not read. Indexing a null response
                                                                                                            // throws, and the exception is caught, giving null.
                                                                                                            try 
                                                                                                                { Dictionary d = (Dictionary) data;
                                                                                                                  aw.Done(d["content"]); 
                                                                                                                }
                                                                                                            catch
                                                                                                                {
                                                                                                                    aw.Done(null);
                                                                                                                }
                                                                                                       },
                                                            Error = (request, textStatus, error) => 
                                                                                                    {
                                                                                                        // Failures are reported and answered with null, as
                                                                                                        // in GetTransactAw.
                                                                                                        Inform.Error("Sql.GetDataAw {0}, {1}", textStatus, error.Message);
                                                                                                        aw.Done(null);
                                                                                                    }
                                                    }))
                         .Commit(awp);
        } //GetRawTransactAw
        
        /// <summary>
        /// Asks the server, with the changed verb, for a record's current lastCache, and answers
        /// true only when it is strictly greater than the value last stored by GetTransactAw.
        /// Example: after a read stored 5, a reply of 7 gives true and a reply of 5 gives false.
        /// _lastCache is not updated here, so repeated checks keep answering true until another
        /// read.
        /// </summary>
        public static void DataChangedAw(Await awp, string partitionKey, string rowKey)
        {
            new Await().AddAw(BrowserUser.WaitSessionLockAw)
                       .AddDl(aw =>
                                  jQuery.Ajax(new jQueryAjaxOptions
                                                        {
                                                                Url = TransactUrl,
                                                                Type = "POST",
                                                                DataType = "json",
                                                                Data = Files.Data(new Dictionary("transact", "changed", 
                                                                                       "partitionKey", partitionKey, 
                                                                                       "rowKey", rowKey,
                                                                                       "password", BrowserUser.Password, 
                                                                                       "debug", Project.Config.Debug)),
                                                                Success = (data, textStatus, request) => {
                                                                                                            try 
                                                                                                                { if (data != null)
                                                                                                                    { Dictionary d = (Dictionary) data;
                                                                                                                      int lastCache = (int) d["lastCache"];
                                                                                                                      aw.Done(lastCache > _lastCache);
                                                                                                                      return;
                                                                                                                    }
                                                                                                                }
                                                                                                            catch {}
                                                                                                            // An empty reply, or one that could not be read,
                                                                                                            // counts as unchanged.
                                                                                                            aw.Done(false);
                                                                                                          },
                                                                Error = (request, textStatus, error) => 
                                                                                                      {
                                                                                                        Inform.Error("Sql.GetDataAw {0}, {1}", textStatus, error.Message);
                                                                                                        // Request failures also count as unchanged after
                                                                                                        // they are reported.
                                                                                                        aw.Done(false);
                                                                                                      }
                                                        })
                             )
                             .Commit(awp);
        } //DataChangedAw
  }
}
