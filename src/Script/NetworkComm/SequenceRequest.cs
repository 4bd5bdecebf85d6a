using System.Collections.Generic;
using SWG_Wave;

static public class SequenceRequest
{
    static public void SequenceNew()
    {
        NetworkInterface.SendRequest(NetworkPacket.MsgType.SEQUENCE_NEW, null);
    }

    static public void SequenceAddSegment(int type, int index)
    {
        NetworkInterface.SendRequest(NetworkPacket.MsgType.SEQUENCE_ADD_SEGMENT, new int[2] { type, index });
    }

    static public void SequenceDeleteSegments(int[] indices)
    {
        NetworkInterface.SendRequest(NetworkPacket.MsgType.SEQUENCE_DELETE_SEGMENTS, indices);
    }

    static public void SequenceMoveSegments(List<int> indices, int position)
    {
        List<object> data = new List<object>();
        data.Add(indices);
        data.Add(position);
        NetworkInterface.SendRequest(NetworkPacket.MsgType.SEQUENCE_MOVE_SEGMENTS, data);
    }

    static public void SequenceSetProperty(int index, string name, object value)
    {
        /*
         * Within the server, SEQUENCE_SET_PROPERTY is handled by SetPropertyHandler which
         * expects three elements in an LIST data payload.
         *
         * In this case, we create the list on the client side. We could've also made a
         * custom parser to handle this list format in C++ if we'd prefer to have its
         * structure defined inside SetPropertyHandler.cpp.
         */
        List<object> data = new List<object>();
        data.Add(index);
        data.Add(name);
        data.Add(value);
        NetworkInterface.SendRequest(NetworkPacket.MsgType.SEQUENCE_SET_PROPERTY, data);
    }

    static public void SequenceRequestSync()
    {
        NetworkInterface.SendRequest(NetworkPacket.MsgType.CLIENT_REFRESH, null);
    }

    static public void SequenceUpdateReportingData(Wave.ReportingData reportingData = null)
    {
        if (reportingData == null)
        {
            NetworkInterface.SendRequest(NetworkPacket.MsgType.SEQUENCE_UPDATE_REPORTING_DATA, null);
        }
        else
        {
            NetworkInterface.SendRequest(NetworkPacket.MsgType.SEQUENCE_UPDATE_REPORTING_DATA, reportingData);
        }
    }

    static public void SequenceGenerateReport()
        {
            NetworkInterface.SendRequest(NetworkPacket.MsgType.SEQUENCE_GENERATE_REPORT, null);
        }
    }
