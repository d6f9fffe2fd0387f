/*
 * Base class for agents that holds the shared request pre-processor, response post-processor and
 * list of managers that subclasses fill in. NewRouteHandler wraps each route handler with
 * whichever processors are set. Init must run before GetManager, because it creates the manager
 * list that GetManager searches.
 */
using Microsoft.AzurePercept.Agents.Common;
using Microsoft.AzurePercept.Agents.Core.Managers;
using Microsoft.AzurePercept.Agents.Core.Models;
using Microsoft.AzurePercept.Agents.Core.Observability;
using Microsoft.AzurePercept.Agents.Core.Providers;
using System;
using System.Collections.Generic;

namespace Microsoft.AzurePercept.Agents.Core.Agents
{
    public abstract class AgentBase
    {
        protected Func<AgentRequest, AgentRequest> myPreProcessor = null;
        protected Func<AgentResponse, AgentResponse> myPostProcessor = null;
        protected List<IManager> myManagers = null;

        /// <summary>
        /// A processor left null is not copied, so the RouteHandler keeps its own default for Pre
        /// or Post; Next is always the given handler.
        /// </summary>
        public RouteHandler NewRouteHandler(Func<AgentRequest, AgentResponse> handler)
        {
            RouteHandler routeHandler = new();

            if (myPreProcessor != null)
            {
                routeHandler.Pre = myPreProcessor;
            }

            if (myPostProcessor != null)
            {
                routeHandler.Post = myPostProcessor;
            }

            routeHandler.Next = handler;

            return routeHandler;
        }

        public virtual void Init(AgentConfig config, Dictionary<string, Dictionary<string, IProvider>> providers, Observer observer)
        {
            // Replaces any earlier list, so calling Init again drops the managers registered
            // before.
            this.myManagers = new List<IManager>();
        }

        /// <summary>
        /// Searches managers in the order they were added and returns the first one assignable to
        /// T; if none matches, it throws BadRequest.
        /// </summary>
        protected T GetManager<T>() where T : IManager
        {
            foreach (var item in myManagers)
            {
                if (item is T)
                {
                    return (T)item;
                }
            }

            throw new AgentException(State.BadRequest, $"manager type '{typeof(T).Name}' is not found");
        }
    }
}
