// Stands in for Nancy 1.x (not served here): the request pipelines, written from their callers.
using System;
using System.Collections.Generic;

namespace Nancy.Bootstrapper
{
    public interface IPipelines
    {
        BeforePipeline BeforeRequest { get; }
        AfterPipeline AfterRequest { get; }
        ErrorPipeline OnError { get; }
    }

    /// <summary>
    /// The application's pipelines; each request gets a copy that its RequestStartup may extend.
    /// </summary>
    public class Pipelines : IPipelines
    {
        public Pipelines()
        {
            BeforeRequest = new BeforePipeline();
            AfterRequest = new AfterPipeline();
            OnError = new ErrorPipeline();
        }

        public Pipelines(IPipelines pipelines) : this()
        {
            BeforeRequest.Items.AddRange(pipelines.BeforeRequest.Items);
            AfterRequest.Items.AddRange(pipelines.AfterRequest.Items);
            OnError.Items.AddRange(pipelines.OnError.Items);
        }

        public BeforePipeline BeforeRequest { get; private set; }
        public AfterPipeline AfterRequest { get; private set; }
        public ErrorPipeline OnError { get; private set; }
    }
}

namespace Nancy
{
    public class NamedPipeline<T>
    {
        internal readonly List<T> Items = new List<T>();

        public void AddItemToEndOfPipeline(T item)
        {
            Items.Add(item);
        }

        public void AddItemToStartOfPipeline(T item)
        {
            Items.Insert(0, item);
        }
    }

    /// <summary>
    /// The first item that returns a response ends the request with it.
    /// </summary>
    public class BeforePipeline : NamedPipeline<Func<NancyContext, Response>>
    {
        public Response Invoke(NancyContext context)
        {
            foreach (var item in Items)
            {
                Response response = item(context);
                if (response != null)
                {
                    return response;
                }
            }
            return null;
        }
    }

    public class AfterPipeline : NamedPipeline<Action<NancyContext>>
    {
        public void Invoke(NancyContext context)
        {
            foreach (var item in Items)
            {
                item(context);
            }
        }
    }

    /// <summary>
    /// The first item that returns something other than null gives the error's response.
    /// </summary>
    public class ErrorPipeline : NamedPipeline<Func<NancyContext, Exception, dynamic>>
    {
        public dynamic Invoke(NancyContext context, Exception exception)
        {
            foreach (var item in Items)
            {
                object result = item(context, exception);
                if (result != null)
                {
                    return result;
                }
            }
            return null;
        }
    }
}
