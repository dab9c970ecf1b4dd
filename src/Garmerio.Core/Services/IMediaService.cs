/*
 * Declares the media contract. Beyond the data and CRUD members inherited from IDataService<Media>
 * and ICRUDService, it finds where a Media item's file lives, reads its bytes or loads it as a
 * System.Drawing Image, and saves media with or without new file data.
 */
using Garmerio.Core.Models;
using System;
using System.Drawing;
using System.Threading.Tasks;

namespace Garmerio.Core.Services
{
    public interface IMediaService : IDataService<Media>, ICRUDService
    {
        Task<string> GetPath(Media media);
        Task<string> GetDirectory(Guid id);
        Task<Image> GetImageById(Guid id, MediaService.ColorOption color = MediaService.ColorOption.Original);
        Task<Image> GetImage(Media media, MediaService.ColorOption color = MediaService.ColorOption.Original);
        Task<Image> GetImage(byte[] fileData);
        ImageType GetImageType(string filename);
        Task<byte[]> GetImageContentsById(Guid id, int? size = null, int? quality = null);
        Task<byte[]> GetImageContents(Media media, int? size = null, int? quality = null);
        Task<byte[]> GetFileContentsById(Guid id);
        Task<byte[]> GetFileContents(Media media);
        bool IsImage(Media media);
        Task Save<T>(T entity, int levels = 0, Guid? userId = null, Guid? parentId = null, string parentProperty = null, RelationshipType parentRelationship = RelationshipType.Entity | RelationshipType.Pointer) where T : Media;
        /// <summary>
        /// This overload also takes raw file bytes and an optional crop array; both Save overloads
        /// restrict T to Media and default parentRelationship to Entity | Pointer.
        /// </summary>
        Task Save<T>(T entity, byte[] fileData, int[] crop = null, int levels = 0, Guid? userId = null, Guid? parentId = null, string parentProperty = null, RelationshipType parentRelationship = RelationshipType.Entity | RelationshipType.Pointer) where T : Media;
    }
}
