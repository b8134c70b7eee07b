/*
 * Pairs a SessionMessage with the collection that can resolve its NC source line. That collection
 * is either the SessionProgress it was added to or a SessionMessageHost. Index, Tags and Message
 * are forwarded unchanged from the wrapped message.
 */
using Hi.CutterLocations.ClStrips;
using Hi.Geom;
using Hi.MachiningSteps;
using Hi.NcParsers;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Hi.Common.Collections;
using Hi.Common.FileLines;
using System.Diagnostics.Contracts;
using System.Diagnostics.Tracing;

namespace Hi.MachiningProcs
{
    public class SessionMessagePack
    {


        SessionProgress host;
        SessionMessage machiningMessage;

        public SessionProgress Host { get => host; internal set => host = value; }
        public SessionMessage SessionMessage { get => machiningMessage; internal set => machiningMessage = value; }

        public int Index => SessionMessage.Index;
        public HashSet<string> Tags => SessionMessage.Tags;
        public string Message => SessionMessage.Message;
        /// <summary>
        /// Each constructor sets only one of the two hosts, so the other is null here and the `??`
        /// chain ends with the one that was given.
        /// </summary>
        public IIndexedFileLine SourceCommand => Host?.GetSourceCommand(SessionMessage) ?? copyHost?.GetSourceCommand(SessionMessage);
        readonly SessionMessageHost copyHost;
        public SessionMessagePack(SessionMessageHost host, SessionMessage msg) { copyHost = host; SessionMessage = msg; }

        public SessionMessagePack(SessionProgress host, SessionMessage msg)
        {
            Host = host;
            SessionMessage = msg;
        }

    }

}
