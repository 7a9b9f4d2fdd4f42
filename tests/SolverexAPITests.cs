using System.Text.Json;
using static AsystentDrukowania.SolverexAPI;

namespace AsystentDrukowania.Tests
{
    // The socket itself (MessageWebSocket) is WinRT and can't be made on Linux; these read the
    // messages it hands over, as WebSocket_MessageReceived does.
    public class SolverexAPITests
    {
        private static MessageResponse Read(string message) => JsonSerializer.Deserialize<MessageResponse>(message)!;

        [Fact]
        public void A_print_message_gives_its_job()
        {
            MessageResponse response = Read("""{"event":"print","channel":"private-printing.3","data":"{\"id\":42,\"name\":\"faktura.pdf\",\"printer\":\"HP LaserJet\"}"}""");

            Assert.Equal("print", response.@event);
            PrintJobData? job = response.PrintData();
            Assert.Equal(42, job?.id);
            Assert.Equal("HP LaserJet", job?.printer);
        }

        [Fact]
        public void Connection_established_gives_the_socket_id()
        {
            MessageResponse response = Read("""{"event":"pusher:connection_established","data":"{\"socket_id\":\"123.456\",\"activity_timeout\":120}"}""");

            Assert.Equal("123.456", response.ConnectionEstablishedData()?.socket_id);
        }

        [Fact]
        public void Malformed_or_empty_data_gives_null_and_object_data_throws()
        {
            Assert.Null(Read("""{"event":"print","data":"{not json"}""").PrintData());
            Assert.Null(Read("""{"event":"pusher:connection_established","data":""}""").ConnectionEstablishedData());
            // Data sent as an object, not as JSON text, throws, and the handler closes the socket.
            Assert.Throws<JsonException>(() => Read("""{"event":"print","data":{"id":1}}"""));
        }
    }
}
