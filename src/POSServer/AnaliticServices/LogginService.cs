/*
 * Posts analytics payloads to a fixed logging service. A single HttpClient is built lazily on
 * first use with the base address and access headers, then reused by both send methods. SendData
 * posts an already serialized JSON string, while SendTransactionData serializes a BaseResponseDTO
 * itself. Both post to the same relative path and report the outcome as a bool instead of
 * throwing.
 */
using CommonClasses;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace POSServer.AnaliticServices
{
    class LogginService
    {
        const string serviceUrl = "https://logging-service-test.example";

        const string token = "<logging-service-token>";
        const string service = "paylink";

        /// <summary>
        /// Null until the first isConnected call; once set it is never replaced.
        /// </summary>
        HttpClient? httpClient;

        public LogginService() { }

        /// <summary>
        /// Makes no network call. It only builds the client when it is missing, and returns true
        /// unless building it throws, for example on an invalid base URI.
        /// </summary>
        bool isConnected()
        {
            bool success = false;
            Log.Information("Start isConnected()");
            try
            {
                if (httpClient == null)
                {
                    // BaseAddress and the headers are set before the client is shared; the relative
                    // URL below depends on BaseAddress.
                    var client = new HttpClient();

                    client.BaseAddress = new Uri(serviceUrl);
                    client.DefaultRequestHeaders.Add("X-Access-Token", token);
                    client.DefaultRequestHeaders.Add("X-Service", service);
                    httpClient = client;
                }

                success = true;
            }
            catch (Exception ex)
            {
                Log.Fatal("Exception > " + ex.Message);
            }

            return success;
        }

        /// <summary>
        /// Send transaction info
        /// </summary>
        public async Task<bool> SendData(string data)
        {
            bool success = false;
            Log.Information("Start SendData()");
            try
            {
                // A true result means httpClient has been assigned, which the PostAsync call below
                // depends on.
                if (isConnected())
                {
                    string url = $"/api/v1/logging/analytics";

                    try
                    {
                        StringContent? content = new StringContent(data, Encoding.UTF8, "application/json");
                        HttpResponseMessage response = await httpClient.PostAsync(url, content);

                        // Only a 2xx status counts as success. Any other status is logged together
                        // with the full payload and yields false. Exceptions are caught below and
                        // also yield false, so callers see only the bool.
                        success = response.IsSuccessStatusCode;
                        if (!success)
                        {
                            Log.Fatal("Failed to send event. Error: " + response.StatusCode.ToString());
                            Log.Fatal("POST > " + data);
                        }
                    }
                    catch(ArgumentNullException ex)
                    {
                        Log.Fatal("ArgumentNullException > " + ex.Message);
                    }
                    catch (HttpRequestException ex)
                    {
                        Log.Fatal("HttpRequestException > " + ex.Message);
                    }
                    catch (Exception ex)
                    {
                        Log.Fatal("Exception > " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Fatal("Exception > " + ex.Message);
            }

            return success;
        }

        /// <summary>
        /// Send transaction info
        /// </summary>
        public async Task<bool> SendTransactionData(BaseResponseDTO data)
        {
            bool success = false;
            Log.Information("Start SendTransactionData()");
            try
            {
                if (isConnected())
                {
                    string url = $"/api/v1/logging/analytics";

                    try
                    {
                        // Serialized here with default Newtonsoft settings, whereas SendData's
                        // caller decides the JSON text itself.
                        StringContent? content = new StringContent(JsonConvert.SerializeObject(data), Encoding.UTF8, "application/json");
                        HttpResponseMessage response = await httpClient.PostAsync(url, content);

                        success = response.IsSuccessStatusCode;
                        if (!success)
                        {
                            Log.Fatal("Failed to send event. Error: " + response.StatusCode.ToString());
                            Log.Fatal($"POST > {data}");
                        }
                    }
                    catch(ArgumentNullException ex)
                    {
                        Log.Fatal("ArgumentNullException > " + ex.Message);
                    }
                    catch (HttpRequestException ex)
                    {
                        Log.Fatal("HttpRequestException > " + ex.Message);
                    }
                    catch (Exception ex)
                    {
                        Log.Fatal("Exception > " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Fatal("Exception > " + ex.Message);
            }

            return success;
        }
    }
}
