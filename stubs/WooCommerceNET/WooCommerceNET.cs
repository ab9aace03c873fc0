// Replacement for the WooCommerceNET library, written for AccWebSiteSynch:
// only the members frmSynchWC calls, reading orders from a WooCommerce REST API v3.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using RestSharp;

namespace WooCommerceNET
{
    public class RestAPI
    {
        public RestAPI(string url, string key, string secret)
        {
            Url = url;
            Key = key;
            Secret = secret;
        }

        public string Url { get; }
        public string Key { get; }
        public string Secret { get; }
    }
}

namespace WooCommerceNET.Base
{
    public class WCItem<T>
    {
        private readonly RestAPI api;
        private readonly string endpoint;

        public WCItem(RestAPI api, string endpoint)
        {
            this.api = api;
            this.endpoint = endpoint;
        }

        public async Task<List<T>> GetAll(Dictionary<string, string> parms)
        {
            var client = new RestClient(api.Url);
            var request = new RestRequest(endpoint, Method.GET);
            foreach (var p in parms)
                request.AddQueryParameter(p.Key, p.Value);
            // The key and secret always go in the query string here, whatever the URL's scheme;
            // the WooCommerceNET library sends them this way only over https and signs plain-http
            // requests with OAuth 1.0a.
            request.AddQueryParameter("consumer_key", api.Key);
            request.AddQueryParameter("consumer_secret", api.Secret);

            // Task.Run: callers block on .Result, maybe on a WinForms thread; off its context
            // the request cannot wait for that blocked thread.
            var response = await Task.Run(() => client.ExecuteAsync(request)).ConfigureAwait(false);
            if (response.ResponseStatus != ResponseStatus.Completed)
                throw new Exception("No response from " + api.Url + endpoint + ": " + response.ErrorMessage);
            if (!response.IsSuccessful)
                throw new Exception("HTTP " + (int)response.StatusCode + " " + response.StatusCode + ": " + response.Content);
            return JsonConvert.DeserializeObject<List<T>>(response.Content);
        }
    }
}

namespace WooCommerceNET.WooCommerce.v3
{
    using WooCommerceNET.Base;

    public class WCObject
    {
        public WCObject(RestAPI api)
        {
            Order = new WCItem<Order>(api, "orders");
        }

        public WCItem<Order> Order { get; }
    }

    public class Order
    {
        public int? id, customer_id;
        public string status, customer_note, payment_method, payment_method_title, transaction_id;
        public DateTime? date_created, date_modified;
        public decimal? total, total_tax, shipping_total;
        public Billing billing;
        public Shipping shipping;
        public List<MetaData> meta_data;
        public List<LineItem> line_items;
        public List<ShippingLine> shipping_lines;
        public List<FeeLine> fee_lines;
    }

    public class Shipping
    {
        public string first_name, last_name, company, address_1, address_2, city, state, postcode;
    }

    public class Billing : Shipping
    {
        public string phone;
    }

    public class MetaData
    {
        public int? id;
        public string key;
        public object value;
    }

    public class LineItem
    {
        public int? id;
        public string name;
        public int? product_id, variation_id, quantity;
        public decimal? price, total_tax;
        public List<MetaData> meta_data;
    }

    public class ShippingLine
    {
        public string method_title;
    }

    public class FeeLine
    {
        public int? id;
        public string name;
        public decimal? total;
    }
}
