using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using jQueryApi;

namespace ZendeNex
{
    /// <summary>
    /// An async chain: steps run in order once committed. Each step gets its own Await and ends
    /// with Done on it, once (a later Done is ignored); Result is handed from step to step and, by
    /// Commit(awp), up to awp when the chain ends.
    /// </summary>
    public class Await
    {
        const int WaitTimeout = 60000;

        public object Result;

        readonly List<AwaitDelegate> _steps = new List<AwaitDelegate>();
        readonly List<AwaitDelegate> _always = new List<AwaitDelegate>();
        int _next;
        Await _chain;   // set on a step's Await: the chain its Done advances
        Await _parent;  // finished when this chain ends
        bool _ended;

        /// <summary>
        /// A fresh Await that nobody waits on.
        /// </summary>
        public static Await AsyncAw
        {
            get { return new Await(); }
        } //AsyncAw

        [AlternateSignature]
        public extern Await AddAw(AwaitDelegate fn);
        [AlternateSignature]
        public extern Await AddAw(Action<Await, string> fn, string arg);
        [AlternateSignature]
        public extern Await AddAw(Action<Await, bool> fn, bool arg);
        [AlternateSignature]
        public extern Await AddAw(Action<Await, int> fn, int arg);
        [AlternateSignature]
        public extern Await AddAw(Action<Await, Dictionary> fn, Dictionary arg);
        [AlternateSignature]
        public extern Await AddAw(Action<Await, Action<PopOptions>> fn, Action<PopOptions> arg);
        [AlternateSignature]
        public extern Await AddAw(Action<Await, string, object> fn, string arg1, object arg2);

        /// <summary>
        /// fn gets the step's Await and the arguments, and ends the step with Done.
        /// </summary>
        public Await AddAw(Action<Await, string, string, string, string> fn, string arg1, string arg2, string arg3, string arg4)
        {
            return AddDl(aw => fn(aw, arg1, arg2, arg3, arg4));
        } //AddAw

        public Await AddDl(AwaitDelegate fn)
        {
            _steps.Add(fn);
            return this;
        } //AddDl

        /// <summary>
        /// fn runs, then the chain goes on.
        /// </summary>
        public Await AddDx(AwaitDelegate fn)
        {
            return AddDl(aw => { fn(aw); aw.Done(); });
        } //AddDx

        [AlternateSignature]
        public extern Await AddFn(Action fn);
        [AlternateSignature]
        public extern Await AddFn(Action<bool> fn, bool arg);
        public Await AddFn(Action<object> fn, object arg)
        {
            return AddDx(aw => fn(arg));
        } //AddFn

        /// <summary>
        /// Goes on once cond() holds, with Result true, or after WaitTimeout ms with Result false.
        /// </summary>
        public Await WaitDx(AwaitBoolDelegate cond)
        {
            // cond may give any truthy script value; Result is true or false.
            return AddDl(aw => Snsb.WaitOn(() => aw.Done(cond() ? true : false), () => cond(), WaitTimeout));
        } //WaitDx

        public Await LoadScript(string url, bool nocache)
        {
            return AddDl(aw => jQuery.Ajax(new jQueryAjaxOptions
                                               {
                                                       Url = url,
                                                       DataType = "script",
                                                       Cache = !nocache,
                                                       Success = (data, textStatus, request) => aw.Done(),
                                                       Error = (request, textStatus, error) =>
                                                                   aw.ThrowAjax(LocalExceptions.AjaxLoadError, url, request, textStatus, "Await.LoadScript")
                                               }));
        } //LoadScript

        /// <summary>
        /// fn(the chain) runs when the chain ends, finished, aborted or failed.
        /// </summary>
        public Await Always(AwaitDelegate fn)
        {
            _always.Add(fn);
            return this;
        } //Always

        [AlternateSignature]
        public extern void Commit();
        public void Commit(Await awp)
        {
            _parent = awp;
            Next();
        } //Commit

        void Next()
        {
            if (_ended) return;
            if (_next == _steps.Count)
            {
                End();
                if (_parent != null) _parent.Done(Result);
                return;
            }
            var step = new Await();
            step._chain = this;
            step.Result = Result;
            var fn = _steps[_next++];
            try
            {
                fn(step);
            }
            catch (Exception ex)
            {
                LocalExceptions.LogException(ex, "Await step failed");
                Stop(true);
            }
        } //Next

        void End()
        {
            _ended = true;
            foreach (var fn in _always) fn(this);
        } //End

        /// <summary>
        /// A failed chain fails its parent too; an aborted one leaves its parent waiting.
        /// </summary>
        void Stop(bool failed)
        {
            if (_ended) return;
            if (_chain != null)
            {
                _ended = true;
                _chain.Stop(failed);
                return;
            }
            End();
            if (failed && _parent != null) _parent.Stop(true);
        } //Stop

        [AlternateSignature]
        public extern void Done();
        /// <summary>
        /// Ends a step, setting Result when given; on anything but a step's Await it only sets Result.
        /// </summary>
        public void Done(object result)
        {
            if (Arguments.Length > 0) Result = result;
            if (_ended || _chain == null) return;
            _ended = true;
            _chain.Result = Result;
            _chain.Next();
        } //Done

        public void Abort()
        {
            Stop(false);
        } //Abort

        public void ThrowEx(Exception ex)
        {
            LocalExceptions.Error(ex.Message, "Await step failed", "Await.ThrowEx");
            Stop(true);
        } //ThrowEx

        public void ThrowAjax(string exName, string msg, jQueryXmlHttpRequest request, string textStatus, object fnArgs)
        {
            LocalExceptions.AjaxError(exName, msg, request, textStatus, fnArgs);
            Stop(true);
        } //ThrowAjax

        /// <summary>
        /// Goes on only when Result equals required; otherwise the chain is aborted.
        /// </summary>
        public static void RequireResultAw(Await aw, bool required)
        {
            if (aw.Result == (object) required) aw.Done();
            else aw.Abort();
        } //RequireResultAw
    } //Await
} //namespace
