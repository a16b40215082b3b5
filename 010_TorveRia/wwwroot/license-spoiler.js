// System page: covers the licence key with moving noise on a canvas until the user reveals it.
export function attach(canvas) {
    const ctx = canvas.getContext('2d');
    if (!ctx) return;
    function frame() {
        if (!canvas.isConnected) return;
        const w = canvas.width = canvas.clientWidth || 200, h = canvas.height = canvas.clientHeight || 20;
        const image = ctx.createImageData(w, h);
        for (let i = 0; i < image.data.length; i += 4) {
            const v = Math.random() * 160 + 60;
            image.data[i] = image.data[i + 1] = image.data[i + 2] = v;
            image.data[i + 3] = 255;
        }
        ctx.putImageData(image, 0, 0);
        setTimeout(() => requestAnimationFrame(frame), 80);
    }
    frame();
}
