// Stand-in for SailPlay's API client (Clients.SailPlay): its requests, models and answers.
// SailPlayClient hands each request to the in-memory SailPlay of SailPlayServer.cs.
using System;
using System.Collections.Generic;
using System.Net;
using Clients.SailPlay.Enums;
using Clients.SailPlay.Interfaces;
using Clients.SailPlay.Models;
using Clients.SailPlay.Params;
using Clients.SailPlay.ResponceContent;
using Newtonsoft.Json;
using RestSharp;

namespace Clients.SailPlay.Enums
{
    public enum ResponceStatus
    {
        Ok = 0,
        Success,
        NotFound,
        Error
    }
}

namespace Clients.SailPlay.Params
{
    public enum UserIdParam
    {
        Phone,
        Card
    }

    public enum CalcParam
    {
        Cart,
        Mode,
        Coupons,
        PurchaseAttributes,
        WriteOffPoints,
        CardNumber,
        PhoneNumber
    }

    public enum CreatePurchaseParam
    {
        WriteOffPoints,
        PurchaseNumber,
        CouponCodes,
        Cart,
        CalcMode,
        PurchaseAttributes
    }
}

namespace Clients.SailPlay.Models
{
    public class UserData
    {
        public ResponceStatus Status { get; set; }
        public int Id { get; set; }
        public string Name { get; set; }
        public string Phone { get; set; }
        public string Card { get; set; }
        public decimal Points { get; set; }
    }

    /// <summary>A cart line: Price is the line's sum, NewPrice that sum after the coupons.</summary>
    public class CartPosition
    {
        public int Num { get; set; }
        public string Sku { get; set; }
        public decimal Quantity { get; set; }
        public decimal Price { get; set; }
        public decimal NewPrice { get; set; }
    }

    public class CalcCart
    {
        public List<CartPosition> Positions { get; set; }
        public decimal TotalPoints { get; set; }
        public decimal TotalDiscountPointsMaxForUser { get; set; }
    }

    public class CalcData
    {
        public ResponceStatus Status { get; set; }
        public CalcCart Cart { get; set; }
    }

    public class MarketingAction
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Alias { get; set; }
        public string Description { get; set; }
    }

    public class Promocode
    {
        public string Number { get; set; }
        public bool CanBeApplied { get; set; }
        public List<MarketingAction> PossibleMarketingAction { get; set; } = new();
        public decimal DiscountPercent { get; set; }
        /// <summary>The guest who holds the code; null for a code anyone may use.</summary>
        public int? UserId { get; set; }
    }

    public class Tag
    {
        public string TagValue { get; set; }
    }

    public class Product
    {
        public string Sku { get; set; }
        public string Name { get; set; }
        public decimal Price { get; set; }
    }
}

namespace Clients.SailPlay.ResponceContent
{
    public class ResponceContentBase
    {
        public ResponceStatus Status { get; set; }
    }

    public class PurchaseResponceContent : ResponceContentBase
    {
    }

    public class DeletedPurchaseResponceContent : ResponceContentBase
    {
    }

    public class PromocodesResponceContent : ResponceContentBase
    {
        public List<Promocode> Promocodes { get; set; } = new();
    }
}

namespace Clients.SailPlay.Interfaces
{
    public interface IPurchaseClient
    {
        RestResponse<CalcData> Calc(Dictionary<CalcParam, object> parameters, int? forceTimeout = null);
        RestResponse<PurchaseResponceContent> CreatePurchase(Dictionary<CreatePurchaseParam, object> parameters, KeyValuePair<UserIdParam, object> userId);
        RestResponse<DeletedPurchaseResponceContent> DeletePurchase(string orderNum);
    }

    public interface IPromocodeClient
    {
        RestResponse<PromocodesResponceContent> GetPromocodesForUser(KeyValuePair<UserIdParam, object> userId);
        RestResponse<PromocodesResponceContent> SearchPromocode(string promocode, KeyValuePair<UserIdParam, object> userId);
    }

    public interface IUserClient
    {
        RestResponse<UserData> GetUserInfo(KeyValuePair<UserIdParam, object> userId);
        RestResponse<UserData> GetUserInfoById(int id);
        RestResponse<UserData> AddUser(string phone);
        RestResponse<UserData> AddCard(int userId, string card);
        RestResponse<List<Tag>> GetTags(string category);
    }

    public interface IBasketClient
    {
        RestResponse<ResponceContentBase> UploadProducts(List<Product> products);
    }
}

namespace Clients.SailPlay
{
    /// <summary>SailPlay's client; its answers go through JSON as they would over the wire.</summary>
    public class SailPlayClient : IPurchaseClient, IPromocodeClient, IUserClient, IBasketClient
    {
        public RestResponse<CalcData> Calc(Dictionary<CalcParam, object> parameters, int? forceTimeout = null) =>
            Send(server => server.Calc(parameters));

        public RestResponse<PurchaseResponceContent> CreatePurchase(Dictionary<CreatePurchaseParam, object> parameters, KeyValuePair<UserIdParam, object> userId) =>
            Send(server => server.CreatePurchase(parameters, userId));

        public RestResponse<DeletedPurchaseResponceContent> DeletePurchase(string orderNum) =>
            Send(server => server.DeletePurchase(orderNum));

        public RestResponse<PromocodesResponceContent> GetPromocodesForUser(KeyValuePair<UserIdParam, object> userId) =>
            Send(server => server.GetPromocodes(userId));

        public RestResponse<PromocodesResponceContent> SearchPromocode(string promocode, KeyValuePair<UserIdParam, object> userId) =>
            Send(server => server.SearchPromocode(promocode));

        public RestResponse<UserData> GetUserInfo(KeyValuePair<UserIdParam, object> userId) =>
            Send(server => server.Answer(server.FindUser(userId)));

        public RestResponse<UserData> GetUserInfoById(int id) =>
            Send(server => server.Answer(server.Users.Find(user => user.Id == id)));

        public RestResponse<UserData> AddUser(string phone) => Send(server => server.AddUser(phone));

        public RestResponse<UserData> AddCard(int userId, string card) => Send(server => server.AddCard(userId, card));

        public RestResponse<List<Tag>> GetTags(string category) =>
            Send(server => server.Tags.TryGetValue(category, out var tags) ? tags : new List<Tag>());

        public RestResponse<ResponceContentBase> UploadProducts(List<Product> products) => Send(server => server.UploadProducts(products));

        /// <summary>
        /// In this stub every answer is wrapped with HTTP status OK, even when the body says
        /// NotFound or Error, so no request fails at the transport level. This is unlike RestSharp,
        /// which reports the real HTTP status of a request.
        /// </summary>
        private static RestResponse<T> Send<T>(Func<SailPlayServer, T> request)
        {
            var server = SailPlayServer.Current;
            string json;
            lock (server)
                json = JsonConvert.SerializeObject(request(server));
            return new(new RestRequest()) { StatusCode = HttpStatusCode.OK, Data = JsonConvert.DeserializeObject<T>(json) };
        }
    }
}
