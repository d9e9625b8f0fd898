namespace BRIVOVIO.Common.Model
{
    /// <summary>
    /// The code/message/data envelope that ActionResultFilter wraps replies in.
    /// </summary>
    public class ResultDto<TCode, TMessage, TData>
    {
        public ResultDto(TCode code, TMessage message, TData data)
        {
            Code = code;
            Message = message;
            Data = data;
        }

        public TCode Code { get; set; }

        public TMessage Message { get; set; }

        public TData Data { get; set; }
    }
}
