/*
 * Holds one library game as a Newtonsoft.Json-serializable record: the header and details objects
 * from the web API plus a local executable path, all marked with JsonProperty. The first two
 * constructors fill GameDetails with an empty object. GameDetails is therefore null only when null
 * is passed to the third constructor or assigned later. GameSerializationClass is a separate flat
 * record of id, logo path and name.
 */
using NORRARO.WebAPI.Contracts.DTO.Responses;

namespace NORRAROClient.Utilities
{
    public class Game
    {
        /// <summary>
        /// Backing field for ExePath. No constructor sets it, so it stays null until it is assigned
        /// or deserialized.
        /// </summary>
        string exePath;

        [Newtonsoft.Json.JsonPropertyAttribute]
        public NORRARO.WebAPI.Contracts.DTO.Responses.Library.LibraryGameHeaderDTO GameHeader { get; set; }

        /// <summary>
        /// Contains more detailed information from the game. May be null, unitl the details are requested from the web API.
        /// </summary>
        [Newtonsoft.Json.JsonPropertyAttribute]
        public NORRARO.WebAPI.Contracts.DTO.Responses.Library.LibraryGameDetailsDTO GameDetails { get; set; }

        [Newtonsoft.Json.JsonPropertyAttribute]
        public string ExePath
        {
            get
            {
                return exePath;
            }
            set
            {
                exePath = value;
            }
        }

        /// <summary>
        /// Parameterless constructor that Newtonsoft.Json can use. It starts with empty header and
        /// details objects rather than nulls.
        /// </summary>
        public Game()
        {
            GameHeader = new NORRARO.WebAPI.Contracts.DTO.Responses.Library.LibraryGameHeaderDTO();
            GameDetails = new NORRARO.WebAPI.Contracts.DTO.Responses.Library.LibraryGameDetailsDTO();
        }

        /// <summary>
        /// Keeps the header exactly as passed, so a null header stays null, and creates an empty
        /// details object.
        /// </summary>
        public Game(NORRARO.WebAPI.Contracts.DTO.Responses.Library.LibraryGameHeaderDTO gameHeader)
        {
            GameHeader = gameHeader;
            GameDetails = new NORRARO.WebAPI.Contracts.DTO.Responses.Library.LibraryGameDetailsDTO();
        }

        public Game(NORRARO.WebAPI.Contracts.DTO.Responses.Library.LibraryGameHeaderDTO gameHeader, NORRARO.WebAPI.Contracts.DTO.Responses.Library.LibraryGameDetailsDTO gameDetails)
        {
            GameHeader = gameHeader;
            GameDetails = gameDetails;
        }
    }

    /// <summary>
    /// Flat id, logo path and name record. Its empty constructor lets a serializer create it before
    /// setting the properties.
    /// </summary>
    class GameSerializationClass
    {
        public int Id { get; set; }

        public string LogoPath { get; set; }

        public string Name { get; set; }

        public GameSerializationClass(int id,string logoPath, string name)
        {
            Id = id;
            LogoPath = logoPath;
            Name = name;
        }

        public GameSerializationClass()
        {

        }


    }



}
