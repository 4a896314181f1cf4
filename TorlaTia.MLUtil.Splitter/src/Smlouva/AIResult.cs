/*
 * One AI classification record for an attachment: the assigned topic, the agent that produced it,
 * its result text and when it was created.
 */
using TorlaTia.MLUtil;
using TorlaTia.MLUtil.Splitter;
using System;

namespace TorlaTia.MLUtil.Splitter.Smlouva
{
    public  class AIResult
    {
        public TorlaTia.MLUtil.Splitter.SplitSmlouva.TopicEnum Topic { get; set; }
        public  string AiAgent { get; set; }
        public  string Result { get; set; }
        public  DateTime Created { get; set; }
    }


   
}
