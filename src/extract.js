// Run in the product page by CaptureAsync. Evaluates to the page's address, title, rendered text
// (details the user unfolded are in it, folded ones are not) and the absolute URLs of its images in
// document order, each once.
(() => {
    const imageUrls = [];
    for (const image of document.images) {
        const url = image.currentSrc || image.src;
        if (url && !imageUrls.includes(url)) imageUrls.push(url);
    }
    return { url: location.href, title: document.title, text: document.body.innerText, imageUrls: imageUrls };
})()
