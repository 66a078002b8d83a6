/*
 * Holds the pieces of one asynchronous HttpWebRequest exchange (request, response, its stream, a
 * read buffer and accumulated text) so that callbacks can share them.
 */
using System.IO;
using System.Net;
using System.Text;


namespace FenbeTor.Logic.RCLibrary
{
    class RequestState
    {
        // This class stores the State of the request.
        const int BUFFER_SIZE = 1048576; //1 Mb
        public StringBuilder requestData;
        public byte[] BufferRead;
        public HttpWebRequest request;
        public HttpWebResponse response;
        public Stream streamResponse;

        public RequestState()
        {
            // Each instance allocates its own 1,048,576-byte buffer.
            BufferRead = new byte[BUFFER_SIZE];
            requestData = new StringBuilder("");
            request = null;
            streamResponse = null;
        }
    }
}
